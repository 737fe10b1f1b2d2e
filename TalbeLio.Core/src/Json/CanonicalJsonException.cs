namespace TalbeLio.Core.Json;

/// <summary>
/// Canonical JSON failure carrying a stable error code.
/// </summary>
public sealed class CanonicalJsonException : Exception
{
    /// <summary>
    /// Code holds a stable machine value; the message is for people.
    /// </summary>
    public CanonicalJsonException(string code, string message) : base(message) { Code = code; }
    public string Code { get; }
}
