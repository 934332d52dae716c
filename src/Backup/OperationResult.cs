/*
 * Outcome of a step as a success flag and message, with a generic form carrying a value; instances
 * come only from Ok and Fail.
 */
namespace QuavoVel.Backup;

public sealed class OperationResult
{
    private OperationResult(bool success, string message)
    {
        Success = success;
        Message = message;
    }

    public bool Success { get; }

    public string Message { get; }

    public static OperationResult Ok(string message) => new(true, message);

    public static OperationResult Fail(string message) => new(false, message);
}

public sealed class OperationResult<T>
{
    private OperationResult(bool success, string message, T? value)
    {
        Success = success;
        Message = message;
        Value = value;
    }

    public bool Success { get; }

    public string Message { get; }

    public T? Value { get; }

    public static OperationResult<T> Ok(T value, string message) => new(true, message, value);

    /// <summary>
    /// Value is default here, null for reference types, so callers read Value only after checking
    /// Success.
    /// </summary>
    public static OperationResult<T> Fail(string message) => new(false, message, default);
}
