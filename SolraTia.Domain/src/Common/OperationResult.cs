/*
 * Wraps an operation's outcome as a success flag, a message and an optional value, built through
 * the Ok and Fail factories.
 */
namespace SolraTia.Domain.Common;

public sealed class OperationResult<T>
{
    public bool Success { get; init; }
    public T? Value { get; init; }
    public string Message { get; init; } = string.Empty;

    public static OperationResult<T> Ok(T value, string message = "OK") =>
        new()
        {
            Success = true,
            Message = message,
            Value = value
        };

    /// <summary>
    /// Leaves Value at its default, so callers should check Success before reading Value.
    /// </summary>
    public static OperationResult<T> Fail(string message) =>
        new()
        {
            Success = false,
            Message = message
        };
}
