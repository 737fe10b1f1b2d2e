namespace TalbeLio.Engine.IO;

public enum MoveOutcome
{
    /// <summary>Moved to the destination.</summary>
    Moved,
    /// <summary>Source identity no longer matches the planned one.</summary>
    SourceChanged,
    /// <summary>Another file already sits at the destination — never overwritten.</summary>
    DestinationExists,
    /// <summary>Held open by another process.</summary>
    Locked,
    AccessDenied,
    NotFound,
    /// <summary>Source and destination are on different volumes.</summary>
    CrossVolume,
    /// <summary>
    /// Catch-all for errors not listed above.
    /// </summary>
    Failed,
}
