using TalbeLio.Core.Model;

namespace TalbeLio.Engine.Cleanup;

/// <summary>One finding to quarantine.</summary>
public sealed record QuarantineRequest(
    string Root,
    Finding Finding,
    bool UserConfirmed = false,
    bool UserMediaItemConfirmed = false);
