/*
 * Walk counters that several workers can bump at once: each increment and each read goes through
 * Interlocked. The counters are independent of one another, so reading several of them does not
 * give one consistent moment.
 */
namespace TalbeLio.Engine.Scanning;

/// <summary>Counters of one walk; safe to bump from several workers at once.</summary>
public sealed class WalkStatistics
{
    private long _directories, _files, _links, _cloud, _special;

    /// <summary>
    /// Interlocked.Read keeps a 64-bit read whole, even in a 32-bit process.
    /// </summary>
    public long Directories => Interlocked.Read(ref _directories);
    public long Files => Interlocked.Read(ref _files);
    public long Links => Interlocked.Read(ref _links);
    public long CloudPlaceholders => Interlocked.Read(ref _cloud);
    public long SpecialFiles => Interlocked.Read(ref _special);

    public void Dir() => Interlocked.Increment(ref _directories);
    public void File() => Interlocked.Increment(ref _files);
    public void Link() => Interlocked.Increment(ref _links);
    public void Cloud() => Interlocked.Increment(ref _cloud);
    public void Special() => Interlocked.Increment(ref _special);
}
