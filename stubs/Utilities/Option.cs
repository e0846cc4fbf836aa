// Stands in for the maker's Utilities library (FenleNex.Win.SharedDependencies.Utilities): Option.
namespace FenleNex.Win.SharedDependencies.Utilities.Option;

/// <summary>A value that is either present (<see cref="Some{T}"/>) or absent (<see cref="None{T}"/>).</summary>
public abstract record Option<T>
{
    public Option<TResult> Map<TResult>(Func<T, TResult> map) =>
        this is Some<T>(var value) ? Option.Some(map(value)) : Option.None<TResult>();

    public Option<TResult> MapOptional<TResult>(Func<T, Option<TResult>> bind) =>
        this is Some<T>(var value) ? bind(value) : Option.None<TResult>();

    public T Reduce(T whenNone) => this is Some<T>(var value) ? value : whenNone;

    public async Task<T> ReduceAsync(Func<Task<T>> whenNone) =>
        this is Some<T>(var value) ? value : await whenNone().ConfigureAwait(false);
}

public sealed record Some<T>(T Value) : Option<T>;
public sealed record None<T> : Option<T>;

public static class Option
{
    /// <summary>Wraps the value; a null value gives None.</summary>
    public static Option<T> Some<T>(T value) => value is null ? new None<T>() : new Some<T>(value);
    public static Option<T> None<T>() => new None<T>();
}

public static class OptionExtensions
{
    /// <summary>The values of the Somes, in order; Nones are skipped.</summary>
    public static IEnumerable<T> Choose<T>(this IEnumerable<Option<T>> options) =>
        options.OfType<Some<T>>().Select(some => some.Value);
}
