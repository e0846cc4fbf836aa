// Stands in for the maker's Utilities library (FenleNex.Win.SharedDependencies.Utilities): Result.
namespace FenleNex.Win.SharedDependencies.Utilities.Result;

/// <summary>The outcome of an operation: a success value or a failure value.</summary>
public abstract record Result<TSuccess, TFailure>
{
    public bool IsSuccess { get; private init; }
    public TSuccess? Value { get; private init; }
    public TFailure? Error { get; private init; }

    public static Result<TSuccess, TFailure> Success(TSuccess value) => new Outcome { IsSuccess = true, Value = value };
    public static Result<TSuccess, TFailure> Failure(TFailure failure) => new Outcome { Error = failure };

    private sealed record Outcome : Result<TSuccess, TFailure>;
}
