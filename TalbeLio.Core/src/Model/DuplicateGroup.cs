using System;
using System.Collections.Generic;

namespace TalbeLio.Core.Model;

/// <summary>Files with identical content.</summary>
public sealed record DuplicateGroup(
    string ContentHashHex,
    long SizeBytes,
    IReadOnlyList<FileSnapshot> Files)
{
    /// <summary>Space reclaimable if all but one copy were removed.</summary>
    public long ReclaimableBytes => SizeBytes * Math.Max(0, Files.Count - 1);
}
