/*
 * Derived test classes write files under Dir through At and Write, then turn them into findings
 * with For, which stats the file through ManualReview.SnapshotFile. HardLink calls libc's link
 * directly, so it needs a platform that provides libc. Clock and Sink let tests set time by hand
 * and capture progress reports.
 */
using System.Runtime.InteropServices;
using TalbeLio.Core.Model;
using TalbeLio.Core.Rules;
using TalbeLio.Engine.Cleanup;
using TalbeLio.Engine.IO;

namespace TalbeLio.Tests.Engine;

/// <summary>A real temporary folder per test class, with the file helpers the Engine tests share.</summary>
public abstract class EngineTemp : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("tl-engine-").FullName;
    protected readonly PhysicalFileSystem Fs = new();

    public void Dispose() => Directory.Delete(Dir, true);

    protected string At(string relative) => Path.Combine(Dir, relative);

    protected string Write(string relative, string text = "x")
    {
        var path = At(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// link returns 0 on success, so the assertion fails the test at once instead of leaving the
    /// alias missing.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int link(string existing, string created);

    protected void HardLink(string existing, string relative) => Assert.Equal(0, link(existing, At(relative)));

    /// <summary>A Safe quarantine finding for an existing file, stat'ed now.</summary>
    protected Finding For(string path, Risk risk = Risk.Safe, string? requires = null, bool userMedia = false) =>
        new("t.tmp", "temp", risk, RuleActions.Quarantine, true, "t.tmp", "", "none",
            requires is null ? [] : [requires], ManualReview.SnapshotFile(Fs, path)!) { UserMedia = userMedia };

    /// <summary>
    /// Now is settable, so a test can move time forward between calls on the same manager.
    /// </summary>
    protected sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// Reports reach the delegate synchronously on the calling thread, unlike Progress&lt;T&gt;,
    /// which posts through the captured synchronization context.
    /// </summary>
    protected sealed class Sink<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
