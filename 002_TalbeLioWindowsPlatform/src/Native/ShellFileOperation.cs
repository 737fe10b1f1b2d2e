using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TalbeLio.Windows.Platform.Native;

/// <summary>
/// Shell entry points and constants for <c>IFileOperation</c> recycle-only deletes.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ShellFileOperation
{
    [DllImport("shell32.dll", EntryPoint = "SHCreateItemFromParsingName", CharSet = CharSet.Unicode)]
    public static extern int SHCreateItemFromParsingName(
        string path,
        nint bindContext,
        in Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItem item);

    public static readonly Guid CLSID_FileOperation = new("3ad05575-8857-4850-9277-11b85bdb8e09");

    // FOFX/FOF flag values (ShlObj_core.h)
    public const uint FOF_SILENT = 0x0004;
    public const uint FOF_NOCONFIRMATION = 0x0010;
    public const uint FOF_ALLOWUNDO = 0x0040;
    public const uint FOF_NOERRORUI = 0x0400;
    public const uint FOF_WANTNUKEWARNING = 0x4000;
    public const uint FOFX_RECYCLEONDELETE = 0x00080000;
    public const uint FOFX_EARLYFAILURE = 0x00100000;
    public const uint TSF_DELETE_RECYCLE_IF_POSSIBLE = 0x00000080;

    public const int S_OK = 0;
    public const int E_ABORT = unchecked((int)0x80004004);
}

/// <summary>Progress sink implemented in C#. Vetoes any deletion that is not a recycle.</summary>
[SupportedOSPlatform("windows")]
[ClassInterface(ClassInterfaceType.None)]
internal sealed class RecycleOnlySink : IFileOperationProgressSink
{
    /// <summary>Set if the shell ever offered a non-recycle delete — which we veto.</summary>
    public bool VetoedPermanentDelete { get; private set; }

    /// <summary>Set when the item actually landed in the Recycle Bin.</summary>
    public bool Recycled { get; private set; }

    public int DeleteResult { get; private set; }

    public int PreDeleteItem(uint dwFlags, IShellItem psiItem)
    {
        if ((dwFlags & ShellFileOperation.TSF_DELETE_RECYCLE_IF_POSSIBLE) == 0)
        {
            VetoedPermanentDelete = true;
            return ShellFileOperation.E_ABORT;
        }
        return ShellFileOperation.S_OK;
    }

    public int PostDeleteItem(uint dwFlags, IShellItem psiItem, int hrDelete, IShellItem? psiNewlyCreated)
    {
        DeleteResult = hrDelete;
        Recycled = hrDelete >= 0 && psiNewlyCreated is not null;
        return ShellFileOperation.S_OK;
    }

    // Moves, copies and new items are vetoed so no other filesystem operation
    // can happen as a side effect of a recycle request.
    public int StartOperations() => ShellFileOperation.S_OK;
    public int FinishOperations(int hrResult) => ShellFileOperation.S_OK;
    public int PreRenameItem(uint dwFlags, IShellItem psiItem, string? pszNewName) => ShellFileOperation.S_OK;
    public int PostRenameItem(uint dwFlags, IShellItem psiItem, string? pszNewName, int hrRename, IShellItem? psiNewlyCreated) => ShellFileOperation.S_OK;
    public int PreMoveItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, string? pszNewName) => ShellFileOperation.E_ABORT;
    public int PostMoveItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, string? pszNewName, int hrMove, IShellItem? psiNewlyCreated) => ShellFileOperation.S_OK;
    public int PreCopyItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, string? pszNewName) => ShellFileOperation.E_ABORT;
    public int PostCopyItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, string? pszNewName, int hrCopy, IShellItem? psiNewlyCreated) => ShellFileOperation.S_OK;
    public int PreNewItem(uint dwFlags, IShellItem psiDestinationFolder, string? pszNewName) => ShellFileOperation.E_ABORT;
    public int PostNewItem(uint dwFlags, IShellItem psiDestinationFolder, string? pszNewName, string? pszTemplateName, uint dwFileAttributes, int hrNew, IShellItem? psiNewItem) => ShellFileOperation.S_OK;
    public int UpdateProgress(uint iWorkTotal, uint iWorkSoFar) => ShellFileOperation.S_OK;
    public int ResetTimer() => ShellFileOperation.S_OK;
    public int PauseTimer() => ShellFileOperation.S_OK;
    public int ResumeTimer() => ShellFileOperation.S_OK;
}
