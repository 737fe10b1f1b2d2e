using System.Runtime.Versioning;
using TalbeLio.Core.Elevation;
using TalbeLio.Core.Rules;
using TalbeLio.Engine.Cleanup;
using TalbeLio.Engine.Elevated;
using TalbeLio.Engine.IO;
using TalbeLio.Windows.Platform;
using TalbeLio.Windows.Platform.Files;
using TalbeLio.Windows.Platform.Startup;

namespace TalbeLio.ElevatedHelper;

/// <summary>
/// What the helper does for a validated request: admin cleaning, undo and the operation list through the
/// machine-wide quarantine (elevated, so <c>admin</c> items are moved), restore points, machine startup
/// approval and the full volume scan. Answers are shaped as the App's <c>AppServices</c> reads them.
/// </summary>
public sealed class HelperOperations : IHelperOperations, IDisposable
{
    private readonly QuarantineManager _quarantine;
    private readonly ElevatedCleanupExecutor _executor;
    private readonly string _clientSid;

    public HelperOperations(RuleMatcher matcher, string quarantineRoot, string clientSid)
    {
        var fs = new PhysicalFileSystem();
        _quarantine = new QuarantineManager(fs, new QuarantineOptions
        {
            QuarantineRoot = quarantineRoot,
            Guard = matcher.Guard,
            LockProbe = OperatingSystem.IsWindows() ? new RestartManagerLockProbe() : null,
            IsElevated = true,
        });
        _executor = new ElevatedCleanupExecutor(fs, matcher, _quarantine);
        _clientSid = clientSid;
    }

    public Task<HelperResponse> QuarantineAsync(ValidatedCleanup request, CancellationToken ct)
        => Task.FromResult(_executor.Quarantine(request, ct));

    public Task<HelperResponse> RollbackAsync(ValidatedRollback request, CancellationToken ct)
        => Task.FromResult(_executor.RollbackOperation(request));

    public Task<HelperResponse> ListOperationsAsync(ValidatedListOperations request, CancellationToken ct)
        => Task.FromResult(_executor.ListOperations(request));

    /// <summary>A restore point begun and, once created, ended at once; its outcome as the status the App maps.</summary>
    [SupportedOSPlatform("windows")]
    public Task<HelperResponse> CreateRestorePointAsync(ValidatedRestorePoint request, CancellationToken ct)
    {
        var result = RestorePoint.Begin(request.Description);
        if (result.Outcome == RestorePointOutcome.Created)
        {
            RestorePoint.End(result.SequenceNumber, cancelled: false);
        }
        string? status = result.Outcome switch
        {
            RestorePointOutcome.Created => "created",
            RestorePointOutcome.Throttled => "throttled",
            RestorePointOutcome.Disabled => "disabled",
            RestorePointOutcome.NotElevated => "notelevated",
            _ => null,
        };
        return Task.FromResult(status is null
            ? HelperResponse.Fail(request.Seq, HelperErrors.Failed, result.Explanation)
            : HelperResponse.Success(request.Seq) with { Status = status });
    }

    /// <summary>Writes the entry's value under HKLM <c>StartupApproved\{Run,Run32,StartupFolder}</c>.</summary>
    [SupportedOSPlatform("windows")]
    public Task<HelperResponse> SetMachineStartupApprovedAsync(ValidatedStartupChange request, CancellationToken ct)
    {
        var source = request.Location switch
        {
            MachineStartupLocation.Run => StartupSource.RunMachine,
            MachineStartupLocation.Run32 => StartupSource.RunMachine32,
            _ => StartupSource.FolderCommon,
        };
        StartupApps.SetEnabled(new StartupEntry(request.Name, null, source, request.Enabled), request.Enabled);
        return Task.FromResult(HelperResponse.Success(request.Seq));
    }

    [SupportedOSPlatform("windows")]
    public Task<HelperResponse> EnumerateVolumeSizesAsync(ValidatedVolumeEnumeration request, CancellationToken ct)
        => Task.Run(() =>
        {
            var volume = VolumeSizeReader.Read(request.DriveLetter, _clientSid, ct);
            return HelperResponse.Success(request.Seq) with
            {
                Directories = volume.Directories,
                VolumeSummary = new HelperVolumeSummary(volume.TotalBytes, volume.Files, volume.CloudPlaceholders, volume.Unsized),
            };
        }, ct);

    public void Dispose() => _quarantine.Dispose();
}
