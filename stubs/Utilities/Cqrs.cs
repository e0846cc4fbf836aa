// Stands in for the maker's Utilities library (FenleNex.Win.SharedDependencies.Utilities): CQRS contracts.
namespace FenleNex.Win.SharedDependencies.Utilities.CQRS;

public interface ICommand { }
public interface ICommand<out TResult> { }
public interface IQuery<out TResult> { }

public interface ICommandHandler<in TCommand> where TCommand : ICommand
{
    Task Handle(TCommand command, CancellationToken cancellationToken = default);
}

public interface ICommandHandler<in TCommand, TResult> where TCommand : ICommand<TResult>
{
    Task<TResult> Handle(TCommand command, CancellationToken cancellationToken = default);
}

public interface IQueryHandler<in TQuery, TResult> where TQuery : IQuery<TResult>
{
    Task<TResult> Handle(TQuery query, CancellationToken cancellationToken = default);
}
