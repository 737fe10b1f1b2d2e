/*
 * Immutable records that hold a space report: a root node, the largest files, category and
 * extension totals, and counters with elapsed time.
 */
using TalbeLio.Core.Space;
namespace TalbeLio.Engine.Space;

/// <summary>
/// FilesPerSecond gives 0 when Elapsed is zero or negative, so it never divides by zero; 500 files
/// in 2 seconds gives 250.
/// </summary>
public sealed record SpaceStatistics(long Files,long Directories,long Bytes,long ReparsePointsSkipped,long CloudPlaceholders,long CloudPlaceholderLogicalBytes,long HardLinkDuplicates,long InaccessibleDirectories,long SpecialFilesSkipped,TimeSpan Elapsed){public double FilesPerSecond=>Elapsed.TotalSeconds>0?Files/Elapsed.TotalSeconds:0;}
public sealed record SpaceReport(SpaceNode Root,IReadOnlyList<SpaceFile> LargestFiles,IReadOnlyList<SpaceTypeTotal> Categories,IReadOnlyList<SpaceTypeTotal> Extensions,SpaceStatistics Statistics);
