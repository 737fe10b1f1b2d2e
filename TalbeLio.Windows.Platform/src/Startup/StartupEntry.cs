namespace TalbeLio.Windows.Platform.Startup;

/// <summary>Where a startup entry is registered; each has its own StartupApproved key.</summary>
public enum StartupSource { RunUser, RunMachine, RunMachine32, FolderUser, FolderCommon, ScheduledTask }

/// <summary>
/// One program started at logon. <see cref="Subtitle"/> is the task path for a scheduled task;
/// <see cref="RequiresElevation"/> marks entries only an administrator can change.
/// </summary>
public sealed record StartupEntry(string Name, string? Command, StartupSource Source, bool Enabled)
{
    public StartupEntry(string name, string? command, StartupSource source, bool enabled,
        bool isRunningAsAdmin, string? subtitle)
        : this(name, command, source, enabled)
    {
        RequiresElevation = isRunningAsAdmin;
        Subtitle = subtitle;
    }

    public bool RequiresElevation { get; init; }
    public string? Subtitle { get; init; }
}

/// <summary>
/// The change needs administrator rights. It is an access denial, so callers that catch
/// <see cref="UnauthorizedAccessException"/> handle it too.
/// </summary>
public sealed class RequiresElevationException(string message) : UnauthorizedAccessException(message);
