namespace Bralalin.Windows.Core;

/// <summary>
/// Raised when the service rejects a request or can't be reached.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(int status, string message, string? code = null,
        DateTimeOffset? nextAllowedAt = null, Exception? inner = null) : base(message, inner)
    {
        Status = status;
        Code = code;
        NextAllowedAt = nextAllowedAt;
    }

    public int Status { get; }
    public string? Code { get; }
    public DateTimeOffset? NextAllowedAt { get; }

    /// <summary>
    /// A 429 without the "quota" code is not a quota error.
    /// </summary>
    public bool IsQuota => Status == 429 && Code == "quota";
    /// <summary>
    /// Status 0 means no HTTP response arrived.
    /// </summary>
    public bool IsNetwork => Status == 0;
}
