using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using TalbeLio.Engine.Updates;

namespace TalbeLio.Windows.Platform.Updates;

/// <summary>
/// Runs winget with the argument lists Engine's <see cref="WingetCommands"/> builds and hands
/// its output to <see cref="WingetOutputParser"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WingetClient
{
    /// <summary>winget is an app execution alias in the user's WindowsApps folder.</summary>
    private static string ExePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "winget.exe");

    public static bool IsAvailable => File.Exists(ExePath);

    /// <summary>The upgrades winget offers, pinned packages marked; throws <see cref="InvalidOperationException"/> when the list run fails.</summary>
    public async Task<IReadOnlyList<WingetUpgrade>> ListUpgradesAsync(CancellationToken ct)
    {
        var pins = await RunAsync(WingetCommands.ListPins(), null, ct).ConfigureAwait(false);
        var upgrades = await RunAsync(WingetCommands.ListUpgrades(), null, ct).ConfigureAwait(false);
        // A failed run prints no table; it must not read as "no updates".
        if (upgrades.Explanation == "failed")
        {
            throw new InvalidOperationException($"winget upgrade list failed with exit code 0x{upgrades.ExitCode:X8}.");
        }
        return WingetOutputParser.ParseUpgrades(upgrades.Output, pinnedIds: WingetOutputParser.ParsePinnedIds(pins.Output));
    }

    /// <summary>Upgrades one package, reporting progress as 0..1.</summary>
    public Task<WingetRunResult> UpgradeAsync(WingetUpgrade upgrade, IProgress<double> progress)
        => RunAsync(WingetCommands.Upgrade(upgrade.Id, upgrade.Source), progress, CancellationToken.None);

    /// <summary>Throws <see cref="FileNotFoundException"/> when winget is gone.</summary>
    private static async Task<WingetRunResult> RunAsync(IReadOnlyList<string> args, IProgress<double>? progress, CancellationToken ct)
    {
        if (!IsAvailable)
        {
            throw new FileNotFoundException("winget is not installed.", ExePath);
        }
        var psi = new ProcessStartInfo(ExePath)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        foreach (var a in args)
        {
            psi.ArgumentList.Add(a);
        }
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("winget did not start.");
        var output = new StringBuilder();
        var frame = new StringBuilder();
        var buffer = new char[4096];
        try
        {
            int n;
            while ((n = await process.StandardOutput.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                output.Append(buffer, 0, n);
                if (progress is null)
                {
                    continue;
                }
                // winget redraws its progress line after a carriage return: each frame ends there.
                foreach (var c in buffer.AsSpan(0, n))
                {
                    if (c is not ('\r' or '\n'))
                    {
                        frame.Append(c);
                        continue;
                    }
                    if (WingetOutputParser.ParseProgress(frame.ToString()) is { } fraction)
                    {
                        progress.Report(fraction);
                    }
                    frame.Clear();
                }
            }
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }
        return new WingetRunResult(process.ExitCode, output.ToString());
    }
}
