using System.Diagnostics;
using TalbeLio.Core.Model;
using TalbeLio.Core.Paths;
using TalbeLio.Engine.IO;

namespace TalbeLio.Engine.Cleanup;

/// <summary>Reports whether any of the named processes is running.</summary>
public sealed class DefaultProcessProbe : IProcessProbe
{
    /// <summary>Accepts both `chrome` and `chrome.exe`.</summary>
    public bool AnyRunning(IReadOnlyList<string> processNames)
    {
        foreach (var wanted in processNames)
        {
            // Strips a trailing ".exe" in any case, because GetProcessesByName expects the name
            // without extension; for example "Chrome.EXE" becomes "Chrome".
            var name = wanted.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? wanted[..^4] : wanted;
            var processes = Process.GetProcessesByName(name);
            // Every returned Process is disposed, even on an early true return.
            try { if (processes.Length > 0) return true; }
            finally { foreach (var p in processes) p.Dispose(); }
        }
        return false;
    }
}

public sealed class QuarantineOptions
{
    public required string QuarantineRoot { get; init; }
    public required PathGuard Guard { get; init; }
    public IFileLockProbe? LockProbe { get; init; }
    /// <summary>
    /// Defaults to the real process list; tests can supply their own probe.
    /// </summary>
    public IProcessProbe ProcessProbe { get; init; } = new DefaultProcessProbe();
    public TimeProvider Time { get; init; } = TimeProvider.System;
    public bool IsElevated { get; init; }
    /// <summary>Measure source/target free space per step.</summary>
    public bool MeasureFreeSpace { get; init; } = true;
    /// <summary>Crash injection for recovery tests: called with `(phase, seq)`.</summary>
    internal Action<string, int>? FaultInjector { get; init; }
}
