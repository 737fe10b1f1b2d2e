using TalbeLio.Core.Model;
using TalbeLio.Engine.IO;

namespace TalbeLio.Engine.Cleanup;

public enum RestoreOutcome
{
    Restored,
    /// <summary>
    /// The file was put back under a different name because its original path was taken.
    /// </summary>
    RestoredRenamed,
    /// <summary>An earlier restore already put the file back.</summary>
    AlreadyRestored,
    SkippedMissing,
    SkippedChanged,
    SkippedGuard,
    Failed,
}
