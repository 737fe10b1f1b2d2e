using TalbeLio.Core.Forecast;
using TalbeLio.Core.Space;
using TalbeLio.Engine.Duplicates;
using TalbeLio.Engine.Space;

namespace TalbeLio.Tests.Engine;

public sealed class SpaceTests : EngineTemp
{
    [Fact]
    public async Task AnalysisCountsHardLinksOnceSkipsLinksAndFoldsSmallFiles()
    {
        var big = Write("s/big.bin", new string('b', 20_000));
        HardLink(big, "s/big-alias.bin");
        foreach (var n in new[] { "1", "22", "333" }) Write("s/sub/" + n + ".txt", n);
        Directory.CreateSymbolicLink(At("s/link"), At("s/sub"));
        var analyzer = new SpaceAnalyzer(new PortableSpaceDirectoryReader(), new SpaceAnalyzerOptions { FilesPerDirectory = 2 });

        var report = await analyzer.AnalyzeAsync(At("s"));

        var s = report.Statistics;
        Assert.Equal((4L, 1L, 1L), (s.Files, s.HardLinkDuplicates, s.ReparsePointsSkipped));
        Assert.Equal((s.Bytes, 4L, 1L), (report.Root.Bytes, report.Root.FileCount, report.Root.DirectoryCount));
        var sub = Assert.Single(report.Root.Children, n => n.Name == "sub");
        Assert.Equal(1, Assert.Single(sub.Children, n => n.Kind == SpaceNodeKind.OtherFiles).FileCount);
        Assert.Equal(3, sub.FileCount);
        Assert.Equal(20_006, report.Root.LogicalBytes);
        Assert.Contains(report.LargestFiles[0].Path, new[] { big, At("s/big-alias.bin") });
        Assert.Equal(["program", "document"], report.Categories.Select(c => c.Key));
        await Assert.ThrowsAsync<RootIsReparsePointException>(() => analyzer.AnalyzeAsync(At("s/link")));
    }

    [Fact]
    public async Task DuplicatesGroupEqualContentButNotHardLinksOfOneFile()
    {
        var a = Write("d/a.bin", new string('x', 3000));
        var copy = Write("d/sub/copy.bin", new string('x', 3000));
        HardLink(a, "d/alias.bin");
        Write("d/other.bin", new string('y', 3000));

        var group = Assert.Single(await new DuplicateFinder(Fs, new DuplicateFinderOptions { MinSizeBytes = 1 }).FindAsync([At("d")]));

        Assert.Equal(2, group.Files.Count);
        Assert.Contains(copy, group.Files.Select(f => f.Path));
        Assert.Equal(3000, group.ReclaimableBytes);
    }

    [Fact]
    public void FreeSpaceHistoryKeepsOneSampleADayAndForecastsADecline()
    {
        var clock = new Clock(new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero));
        var history = new FreeSpaceHistory(At("h/free.json"), clock);
        Assert.True(history.Record("C:", 900, 1000));
        clock.Now += TimeSpan.FromHours(19);
        Assert.False(history.Record("C:", 899, 1000));

        StorageForecast forecast = null!;
        for (var day = 1; day <= 8; day++)
        {
            clock.Now = clock.Now.Date.AddDays(1);
            forecast = history.SampleAndForecast("c:", 900 - 10 * day, 1000);
        }

        Assert.Equal(9, history.Samples("C:").Count);
        Assert.Equal(ForecastStatus.Forecast, forecast.Status);
        Assert.InRange(forecast.DaysEstimate!.Value, 75, 85);
    }
}
