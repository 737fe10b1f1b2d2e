using TalbeLio.Core.Model;

namespace TalbeLio.Engine.IO;

/// <summary>
/// Exclusive hold on a move source: the bytes are copied through it and the source is deleted
/// through it.
/// </summary>
public interface ISourceLease : IDisposable
{
    string Path { get; }

    /// <summary>
    /// Whether <see cref="DeleteSource"/> removes by handle. When false the executor removes by path.
    /// </summary>
    bool DeletesByHandle { get; }

    SourceSnapshot Snapshot();

    /// <summary>
    /// Copying goes through the held handle, so the bytes copied are the ones that were leased.
    /// </summary>
    string CopyTo(string destination);

    void DeleteSource();
}
