namespace TalbeLio.App.Services;

/// <summary>%LOCALAPPDATA%\TalbeLio, or the sandbox data root when one is set.</summary>
public static class AppPaths
{
    /// <summary>
    /// Evaluated once on first access; DataRootOverride is only honored if set before then.
    /// </summary>
    public static string DataRoot { get; } = TestHooks.DataRootOverride
        ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalbeLio");

    /// <summary>
    /// Used when AppSettings.QuarantineRoot is null.
    /// </summary>
    public static string DefaultQuarantineRoot => System.IO.Path.Combine(DataRoot, "Quarantine");

    /// <summary>The directory of the executable.</summary>
    public static string AppDir => AppContext.BaseDirectory;
}
