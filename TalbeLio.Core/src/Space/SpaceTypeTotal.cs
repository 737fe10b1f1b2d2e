namespace TalbeLio.Core.Space;

/// <summary>
/// One per-type aggregate for a file-type explorer filter row.
/// <paramref name="Key"/> is the .ext, or the category name for
/// "everything else" rows.
/// </summary>
public sealed record SpaceTypeTotal(string Key, long Bytes, long Files);
