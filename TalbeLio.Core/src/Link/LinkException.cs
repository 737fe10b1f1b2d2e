namespace TalbeLio.Core.Link;

/// <summary>A link-protocol failure carrying a stable error code (<see cref="LinkErrorCodes"/>).</summary>
public sealed class LinkException : Exception
{
    public LinkException(string code, string message) : base(message) { Code = code; }
    /// <summary>
    /// Holds one of the LinkErrorCodes tokens, not free text.
    /// </summary>
    public string Code { get; }
}
