namespace TalbeLio.Engine.Cleanup;

/// <summary>Whether any of the named processes is running. Kept behind an interface to stay testable.</summary>
public interface IProcessProbe
{
    bool AnyRunning(IReadOnlyList<string> processNames);
}

/// <summary>"Is anything holding this file open" — faked in tests.</summary>
public interface IFileLockProbe
{
    /// <summary>
    /// holder names whatever holds the file, for display.
    /// </summary>
    bool IsLocked(string path, out string holder);
}
