/*
 * Declares the shell interop for a recycle-only delete: the parsing-name entry point that turns a
 * path into an IShellItem, the file operation class ID and flag values, and COM interfaces for
 * IShellItem, IFileOperation and its progress sink. RecycleOnlySink is the sink handed to
 * DeleteItem; the shell calls PreDeleteItem before acting and PostDeleteItem afterwards. The sink
 * records what it saw in properties that RecycleBin reads once PerformOperations returns or
 * throws.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TalbeLio.Windows.Platform.Native;

/// <summary>
/// Shell entry points and constants for <c>IFileOperation</c> recycle-only deletes.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ShellFileOperation
{
    /// <summary>
    /// Returns an HRESULT rather than throwing; RecycleBin treats any negative value, or a null
    /// item, as Refused.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHCreateItemFromParsingName", CharSet = CharSet.Unicode)]
    public static extern int SHCreateItemFromParsingName(
        string path,
        nint bindContext,
        in Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItem item);

    /// <summary>
    /// RecycleBin passes this class ID to Type.GetTypeFromCLSID and Activator.CreateInstance, then
    /// casts the result to IFileOperation.
    /// </summary>
    public static readonly Guid CLSID_FileOperation = new("3ad05575-8857-4850-9277-11b85bdb8e09");

    // FOFX/FOF flag values (ShlObj_core.h)
    public const uint FOF_SILENT = 0x0004;
    public const uint FOF_NOCONFIRMATION = 0x0010;
    public const uint FOF_ALLOWUNDO = 0x0040;
    public const uint FOF_NOERRORUI = 0x0400;
    public const uint FOF_WANTNUKEWARNING = 0x4000;
    /// <summary>
    /// Together with FOF_ALLOWUNDO this asks the shell to recycle rather than erase; the sink still
    /// checks the flags that each delete reports.
    /// </summary>
    public const uint FOFX_RECYCLEONDELETE = 0x00080000;
    public const uint FOFX_EARLYFAILURE = 0x00100000;
    /// <summary>
    /// Bit the shell sets in the flags passed to PreDeleteItem when the item will go to the Recycle
    /// Bin; RecycleOnlySink tests only this bit.
    /// </summary>
    public const uint TSF_DELETE_RECYCLE_IF_POSSIBLE = 0x00000080;

    public const int S_OK = 0;
    /// <summary>
    /// HRESULTs are 32-bit signed values; 0x80004004 exceeds int.MaxValue, so unchecked
    /// reinterprets it as a negative int, and a negative value is what marks a failure code.
    /// </summary>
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

    /// <summary>
    /// HRESULT of the last PostDeleteItem call, zero until the shell reports one; Recycled is
    /// computed from the same value directly.
    /// </summary>
    public int DeleteResult { get; private set; }

    /// <summary>
    /// Called by the shell before it deletes each item. A failing HRESULT here stops the item
    /// before anything is touched, so the veto has to happen here rather than in PostDeleteItem.
    /// </summary>
    public int PreDeleteItem(uint dwFlags, IShellItem psiItem)
    {
        // Example: flags 0x80 carry the recycle bit, so the result is S_OK; flags 0x00 lack it, so
        // the sink sets VetoedPermanentDelete and returns E_ABORT, and RecycleBin reports
        // WouldDeletePermanently whether PerformOperations throws or returns.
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
        // Counts as recycled only when the delete succeeded (a non-negative HRESULT) and the shell
        // reports a newly created item, the entry now in the bin; a success without that item
        // leaves Recycled false, which RecycleBin turns into Refused.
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

/// <summary>IShellItem (ShObjIdl_core.h), methods in vtable order.</summary>
[ComImport]
[Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IShellItem
{
    /// <summary>
    /// Members must stay in this order because COM calls go through vtable slots by position;
    /// reordering or removing one makes a call land on the wrong native method.
    /// </summary>
    [return: MarshalAs(UnmanagedType.Interface)]
    object BindToHandler(nint pbc, in Guid bhid, in Guid riid);
    IShellItem GetParent();
    [return: MarshalAs(UnmanagedType.LPWStr)]
    string GetDisplayName(uint sigdnName);
    uint GetAttributes(uint sfgaoMask);
    int Compare(IShellItem psi, uint hint);
}

/// <summary>IFileOperation (ShObjIdl_core.h), methods in vtable order.</summary>
[ComImport]
[Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IFileOperation
{
    /// <summary>
    /// Without PreserveSig, each method here turns a failing HRESULT into a thrown exception,
    /// typically COMException, which is why RecycleBin catches COMException around
    /// PerformOperations and around the whole operation.
    /// </summary>
    uint Advise(IFileOperationProgressSink pfops);
    void Unadvise(uint dwCookie);
    void SetOperationFlags(uint dwOperationFlags);
    void SetProgressMessage([MarshalAs(UnmanagedType.LPWStr)] string pszMessage);
    void SetProgressDialog([MarshalAs(UnmanagedType.IUnknown)] object popd);
    void SetProperties([MarshalAs(UnmanagedType.IUnknown)] object pproparray);
    void SetOwnerWindow(nint hwndOwner);
    void ApplyPropertiesToItem(IShellItem psiItem);
    void ApplyPropertiesToItems([MarshalAs(UnmanagedType.IUnknown)] object punkItems);
    void RenameItem(IShellItem psiItem, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName, IFileOperationProgressSink? pfopsItem);
    void RenameItems([MarshalAs(UnmanagedType.IUnknown)] object pUnkItems, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName);
    void MoveItem(IShellItem psiItem, IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string? pszNewName, IFileOperationProgressSink? pfopsItem);
    void MoveItems([MarshalAs(UnmanagedType.IUnknown)] object punkItems, IShellItem psiDestinationFolder);
    void CopyItem(IShellItem psiItem, IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string? pszCopyName, IFileOperationProgressSink? pfopsItem);
    void CopyItems([MarshalAs(UnmanagedType.IUnknown)] object punkItems, IShellItem psiDestinationFolder);
    /// <summary>
    /// Queues the delete with a per-item sink; nothing happens on disk until PerformOperations runs
    /// the queue.
    /// </summary>
    void DeleteItem(IShellItem psiItem, IFileOperationProgressSink? pfopsItem);
    void DeleteItems([MarshalAs(UnmanagedType.IUnknown)] object punkItems);
    void NewItem(IShellItem psiDestinationFolder, uint dwFileAttributes, [MarshalAs(UnmanagedType.LPWStr)] string pszName,
        [MarshalAs(UnmanagedType.LPWStr)] string? pszTemplateName, IFileOperationProgressSink? pfopsItem);
    void PerformOperations();
    /// <summary>
    /// Marshalled as a four-byte Win32 BOOL; true when any queued operation was aborted, which
    /// RecycleBin reports as Failed.
    /// </summary>
    [return: MarshalAs(UnmanagedType.Bool)]
    bool GetAnyOperationsAborted();
}

/// <summary>IFileOperationProgressSink (ShObjIdl_core.h), methods in vtable order; each returns its HRESULT.</summary>
[ComImport]
[Guid("04b0f1a7-9490-44bc-96e1-4296a31252e2")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IFileOperationProgressSink
{
    /// <summary>
    /// PreserveSig keeps the HRESULT as the return value, so the sink's S_OK or E_ABORT reaches the
    /// shell unchanged instead of being translated to or from exceptions.
    /// </summary>
    [PreserveSig] int StartOperations();
    [PreserveSig] int FinishOperations(int hrResult);
    [PreserveSig] int PreRenameItem(uint dwFlags, IShellItem psiItem, [MarshalAs(UnmanagedType.LPWStr)] string? pszNewName);
    [PreserveSig] int PostRenameItem(uint dwFlags, IShellItem psiItem, [MarshalAs(UnmanagedType.LPWStr)] string? pszNewName, int hrRename, IShellItem? psiNewlyCreated);
    [PreserveSig] int PreMoveItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string? pszNewName);
    [PreserveSig] int PostMoveItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string? pszNewName, int hrMove, IShellItem? psiNewlyCreated);
    [PreserveSig] int PreCopyItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string? pszNewName);
    [PreserveSig] int PostCopyItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string? pszNewName, int hrCopy, IShellItem? psiNewlyCreated);
    [PreserveSig] int PreDeleteItem(uint dwFlags, IShellItem psiItem);
    /// <summary>
    /// psiNewlyCreated is nullable; RecycleOnlySink reads its presence as proof that the item
    /// reached the bin.
    /// </summary>
    [PreserveSig] int PostDeleteItem(uint dwFlags, IShellItem psiItem, int hrDelete, IShellItem? psiNewlyCreated);
    [PreserveSig] int PreNewItem(uint dwFlags, IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string? pszNewName);
    [PreserveSig] int PostNewItem(uint dwFlags, IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string? pszNewName,
        [MarshalAs(UnmanagedType.LPWStr)] string? pszTemplateName, uint dwFileAttributes, int hrNew, IShellItem? psiNewItem);
    [PreserveSig] int UpdateProgress(uint iWorkTotal, uint iWorkSoFar);
    [PreserveSig] int ResetTimer();
    [PreserveSig] int PauseTimer();
    [PreserveSig] int ResumeTimer();
}
