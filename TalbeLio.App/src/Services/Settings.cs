using System.Text.Json;
using System.Text.Json.Serialization;
using TalbeLio.Core.Elevation;

namespace TalbeLio.App.Services;

/// <summary>
/// App settings (%LOCALAPPDATA%\TalbeLio\settings.json): language, theme, retention days, the
/// restore-point preference, scheduled-scan preference, notification preference, quarantine root
/// override, the quarantine link-folder opt-in, the seen-risk-tip flag, and UI state
/// (last-scan summary; last restore-point result). Atomic write.
/// </summary>
public sealed class AppSettings
{
    /// <summary>ISO 639-1 language code.</summary>
    public string? Language { get; set; }
    public string Theme { get; set; } = "system"; // system | light | dark
    public string? QuarantineRoot { get; set; } // null = default under the data root
    public int QuarantineRetentionDays { get; set; } = 30;
    public bool OfferRestorePoint { get; set; } = true;
    public string Schedule { get; set; } = "off"; // off | weekly | monthly
    public bool NotifyAfterScheduledScan { get; set; } = true;
    /// <summary>Link (reparse-point) mode is on for these folders only.</summary>
    public List<string>? LinkFolders { get; set; }
    /// <summary>The first-run notice about Recycle Bin / restore-point limits was shown once.</summary>
    public bool SeenRiskTip { get; set; }
    /// <summary>The dashboard onboarding card has been dismissed.</summary>
    public bool SeenOnboarding { get; set; }
    /// <summary>Result of the last system-restore-point attempt (null = never tried).</summary>
    public DateTimeOffset? LastRestorePointAt { get; set; }
    /// <summary>
    /// Free-form outcome text paired with LastRestorePointAt.
    /// </summary>
    public string? LastRestorePointOutcome { get; set; }
    /// <summary>When the elevated helper's status last came back healthy.</summary>
    public DateTimeOffset? AdminOperationsCheckedAt { get; set; }
    /// <summary>Itemized record of what the elevated helper has done.</summary>
    public List<HelperOperationSummary> AdminOperations { get; set; } = [];
    /// <summary>Rule-id → rolling sample of the rule's last scan durations (seconds).</summary>
    public Dictionary<string, List<double>> PerfBaseline { get; set; } = [];
    /// <summary>
    /// When the rule duration samples were last updated.
    /// </summary>
    public DateTimeOffset? PerfBaselineAt { get; set; }
    /// <summary>Last safe-scan summary for the overview's risk badge.</summary>
    public DateTimeOffset? LastScanAt { get; set; }
    /// <summary>Reclaimable total of that scan.</summary>
    public long? LastScanReclaimableBytes { get; set; }
}

public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public SettingsStore(string? path = null)
    {
        Path = path ?? System.IO.Path.Combine(AppPaths.DataRoot, "settings.json");
        Current = Load();
    }

    public string Path { get; }
    public AppSettings Current { get; private set; }

    private AppSettings Load()
    {
        try
        {
            // A missing file, or a file holding the JSON literal null, gives default settings.
            if (File.Exists(Path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path), Options) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // The directory may not exist on first run.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            var tmp = Path + ".tmp";
            // The serialized settings go to a temporary file first so a crash mid-write cannot
            // leave a truncated settings.json.
            File.WriteAllText(tmp, JsonSerializer.Serialize(Current, Options));
            // Replacing the target in one move means readers see either the old or the new file.
            File.Move(tmp, Path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
