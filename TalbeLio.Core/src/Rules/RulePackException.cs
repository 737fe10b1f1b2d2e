/*
 * Exception for any rule-pack rejection; Errors is an empty list when no detailed errors are
 * given.
 */
using TalbeLio.Core.Json;

namespace TalbeLio.Core.Rules;

public sealed class RulePackException : Exception
{
    public RulePackException(string message, IReadOnlyList<string>? errors = null) : base(message) => Errors = errors ?? Array.Empty<string>();
    public IReadOnlyList<string> Errors { get; }
}
