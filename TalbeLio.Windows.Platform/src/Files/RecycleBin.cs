using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using TalbeLio.Windows.Platform.Native;

namespace TalbeLio.Windows.Platform.Files;

/// <summary>What became of one recycle request.</summary>
public enum RecycleOutcome { Recycled, Refused, WouldDeletePermanently, Failed }

/// <summary>
/// The Recycle Bin: size queries and moving single files into it.
/// Nothing is overwritten or erased — the item can still be inspected and put back.
/// </summary>
[SupportedOSPlatform("windows")]
public static class RecycleBin
{
    /// <summary>Recycle-Bin size and count, or <c>null</c> if it cannot be queried.</summary>
    public static (long Bytes, long Items)? Query(string? rootPath = null)
    {
        var info = new NativeMethods.SHQUERYRBINFO();
        info.cbSize = (uint)Marshal.SizeOf<NativeMethods.SHQUERYRBINFO>();

        if (NativeMethods.SHQueryRecycleBin(rootPath, ref info) != 0)
        {
            return null;
        }
        return (info.i64Size, info.i64NumItems);
    }

    /// <summary>
    /// Shell path for a volume-local path, in the form <c>SHCreateItemFromParsingName</c>
    /// accepts, or <c>null</c> if the path does not name a local drive.
    /// </summary>
    internal static string? ToShellPath(string fullPath)
    {
        var path = fullPath;

        if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            path = path[4..];

            // After the long-path prefix only a drive-rooted path is accepted.
            if (path.Length < 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\')
            {
                return null;
            }
        }

        // UNC and device-namespace paths do not name a local volume.
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith(@"\??\", StringComparison.Ordinal))
        {
            return null;
        }

        // Require a drive root and reject any second colon — alternate data streams
        // (`:$DATA`, `:$I30`) and embedded NUL would otherwise land in the shell.
        if (path.Length < 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\')
        {
            return null;
        }
        if (path.Contains('\0') || path.IndexOf(':', 2) >= 0)
        {
            return null;
        }

        return path;
    }

    /// <summary>
    /// Moves one file into the Recycle Bin.
    ///
    /// It never deletes, shreds, or truncates: the worst a wrong path can do is put
    /// something the user can see and restore into their own bin.
    /// </summary>
    public static RecycleOutcome SendToRecycleBin(string fullPath, nint ownerWindow)
    {
        var shellPath = ToShellPath(fullPath);
        if (shellPath is null)
        {
            return RecycleOutcome.Refused;
        }

        try
        {
            // Directories, devices and reparse points (symlinks/junctions) are refused.
            const FileAttributes refuse = FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint;
            if ((File.GetAttributes(fullPath) & refuse) != 0)
            {
                return RecycleOutcome.Refused;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return RecycleOutcome.Refused;
        }

        // IFileOperation uses the COM apartment of the calling thread, so it runs
        // on a dedicated STA thread whatever the caller's own apartment is.
        var outcome = RecycleOutcome.Failed;
        var thread = new Thread(() => outcome = RunOnSta(shellPath, ownerWindow))
        {
            IsBackground = true,
            Name = "TalbeLio.Recycle",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return outcome;
    }

    private static RecycleOutcome RunOnSta(string shellPath, nint ownerWindow)
    {
        IFileOperation? fileOp = null;
        IShellItem? item = null;
        try
        {
            fileOp = (IFileOperation)Activator.CreateInstance(
                Type.GetTypeFromCLSID(ShellFileOperation.CLSID_FileOperation, throwOnError: true)!)!;

            fileOp.SetOperationFlags(
                ShellFileOperation.FOF_ALLOWUNDO |
                ShellFileOperation.FOFX_RECYCLEONDELETE |
                ShellFileOperation.FOFX_EARLYFAILURE |
                ShellFileOperation.FOF_NOCONFIRMATION |
                ShellFileOperation.FOF_WANTNUKEWARNING);

            if (ownerWindow != nint.Zero)
            {
                fileOp.SetOwnerWindow(ownerWindow);
            }

            var iid = typeof(IShellItem).GUID;
            if (ShellFileOperation.SHCreateItemFromParsingName(shellPath, nint.Zero, in iid, out item) < 0 || item is null)
            {
                return RecycleOutcome.Refused;
            }

            var sink = new RecycleOnlySink();
            fileOp.DeleteItem(item, sink);

            // The sink vetoes at PreDeleteItem unless the shell will recycle,
            // so a permanent delete can never start.
            try
            {
                fileOp.PerformOperations();
            }
            catch (COMException) when (sink.VetoedPermanentDelete)
            {
                return RecycleOutcome.WouldDeletePermanently;
            }

            if (sink.VetoedPermanentDelete)
            {
                return RecycleOutcome.WouldDeletePermanently;
            }
            if (fileOp.GetAnyOperationsAborted())
            {
                return RecycleOutcome.Failed;
            }

            return sink.Recycled ? RecycleOutcome.Recycled : RecycleOutcome.Refused;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or UnauthorizedAccessException)
        {
            return RecycleOutcome.Failed;
        }
        finally
        {
            if (item is not null) Marshal.ReleaseComObject(item);
            if (fileOp is not null) Marshal.ReleaseComObject(fileOp);
        }
    }
}
