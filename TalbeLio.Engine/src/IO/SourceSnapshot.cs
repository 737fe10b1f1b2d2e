using TalbeLio.Core.Model;

namespace TalbeLio.Engine.IO;

/// <summary>
/// Metadata read through a held source handle. A length of -1 with no identity marks a snapshot
/// that could not be read.
/// </summary>
public sealed record SourceSnapshot(FileIdentity? Identity, long Length, DateTimeOffset LastWriteUtc, bool IsRegularFile);
