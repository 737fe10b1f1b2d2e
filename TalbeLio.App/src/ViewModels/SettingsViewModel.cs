/*
 * Backs the settings page by exposing option lists and stored values, and by writing every user
 * change straight back to the settings store. The constructor copies the current settings into
 * backing fields. After that, each generated On…Changed handler updates _store.Current and calls
 * Save. Some handlers also apply the change (language, schedule) or raise an event for the view
 * (theme, language). The commands create a restore point, export a privacy report and open web
 * pages.
 */
using System.Runtime.InteropServices;
using TalbeLio.App.Services;
using TalbeLio.Core.Links;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TalbeLio.App.ViewModels;

/// <summary>Settings: language / theme / schedule / retention / rule-pack version / restore option /
/// scheduled-scan notification / privacy report export / links.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Captured once when the view model is created, and the change handlers save through this
    /// instance.
    /// </summary>
    private readonly SettingsStore _store = AppServices.Current.Settings;

    /// <summary>
    /// The first entry has an empty code and stands for following the system language. Locales
    /// follow in the order L.Locales yields them.
    /// </summary>
    public IReadOnlyList<Option> Languages { get; } = new[] { new Option("", L.Get("app.settings.theme.system")) }
        .Concat(L.Locales.Select(l => new Option(l.Code, $"{l.Name} ({l.EnglishName})"))).ToList();
    public IReadOnlyList<Option> Themes { get; } =
    [
        new("system", L.Get("app.settings.theme.system")), new("light", L.Get("app.settings.theme.light")), new("dark", L.Get("app.settings.theme.dark")),
    ];
    public IReadOnlyList<Option> Schedules { get; } =
    [
        new("off", L.Get("app.settings.schedule.off")), new("weekly", L.Get("app.settings.schedule.weekly")), new("monthly", L.Get("app.settings.schedule.monthly")),
    ];

    [ObservableProperty] private Option _selectedLanguage = null!;
    [ObservableProperty] private Option _selectedTheme = null!;
    [ObservableProperty] private Option _selectedSchedule = null!;
    [ObservableProperty] private double _retentionDays;        // slider value (1-365)
    [ObservableProperty] private bool _offerRestorePoint;
    [ObservableProperty] private string _restorePointStatus;
    /// <summary>
    /// While this is true, the generated CreateRestorePointCommand reports that it cannot execute,
    /// so the bound button stays disabled until the current attempt ends.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(CreateRestorePointCommand))] private bool _isCreatingRestorePoint;
    [ObservableProperty] private bool _notifyAfterScheduledScan;
    [ObservableProperty] private string _exportStatus;

    /// <summary>
    /// Assigns backing fields rather than the generated properties, so no On…Changed handler runs
    /// and nothing is saved or applied while loading.
    /// </summary>
    public SettingsViewModel()
    {
        var s = _store.Current;
        // A null stored language is matched as the empty code, which is the system entry. A stored
        // value missing from its list falls back to that list's first entry.
        _selectedLanguage = Languages.FirstOrDefault(o => o.Value == (s.Language ?? "")) ?? Languages[0];
        _selectedTheme = Themes.FirstOrDefault(o => o.Value == s.Theme) ?? Themes[0];
        _selectedSchedule = Schedules.FirstOrDefault(o => o.Value == s.Schedule) ?? Schedules[0];
        _retentionDays = s.QuarantineRetentionDays;
        _offerRestorePoint = AppServices.Current.Settings.Current.OfferRestorePoint;
        _restorePointStatus = LastRestorePointText();
        _notifyAfterScheduledScan = AppServices.Current.Settings.Current.NotifyAfterScheduledScan;
        _exportStatus = L.Get("winapp.report.redactedNote");
    }

    public string QuarantineRoot => _store.Current.QuarantineRoot ?? AppPaths.DefaultQuarantineRoot;
    public string RulePackText => AppServices.Current.Pack is { } p ? L.Format("app.settings.rulePack", ("version", p.Pack.Version)) : AppServices.Current.PackError ?? string.Empty;
    /// <summary>
    /// Truncates the slider value, so 12.7 shows as 12, which matches what OnRetentionDaysChanged
    /// stores.
    /// </summary>
    public string RetentionText => L.Format("app.settings.quarantine.days", ("count", (int)RetentionDays));
    /// <summary>
    /// ToString(3) keeps major.minor.build, and the literal is used only when the assembly has no
    /// version.
    /// </summary>
    public string VersionText => L.Format("winapp.settings.version",
        ("version", typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.1.0"));

    /// <summary>Raised when the theme setting changes.</summary>
    public event EventHandler? ThemeChanged;
    public event EventHandler? LanguageChanged;

    partial void OnSelectedLanguageChanged(Option value) {
        // The system entry's empty code is stored as null, and L.SetLanguage receives that null.
        // The setting is saved before the language switch and before the event.
        _store.Current.Language = string.IsNullOrEmpty(value?.Value) ? null : value!.Value;
        _store.Save();
        L.SetLanguage(_store.Current.Language);
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    partial void OnSelectedThemeChanged(Option value) {
        _store.Current.Theme = value?.Value ?? "system";
        _store.Save();
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    partial void OnSelectedScheduleChanged(Option value) {
        _store.Current.Schedule = value?.Value ?? "off";
        _store.Save();
        // Applies the schedule only after it has been saved.
        ScheduleService.Apply(_store.Current.Schedule);
    }

    partial void OnRetentionDaysChanged(double value) {
        // Only the stored value is clamped: NaN becomes 30, 0.4 becomes 1, 400 becomes 365 and
        // 12.7 becomes 12. The RetentionDays property keeps the raw slider value.
        _store.Current.QuarantineRetentionDays = (int)Math.Clamp(double.IsNaN(value) ? 30 : value, 1, 365);
        _store.Save();
        // RetentionText is computed, so it needs an explicit change notification.
        OnPropertyChanged(nameof(RetentionText));
    }

    partial void OnOfferRestorePointChanged(bool value) { _store.Current.OfferRestorePoint = value; _store.Save(); }
    partial void OnNotifyAfterScheduledScanChanged(bool value) { _store.Current.NotifyAfterScheduledScan = value; _store.Save(); }
    private bool CanCreateRestorePoint() => !IsCreatingRestorePoint;

    [RelayCommand(CanExecute = nameof(CanCreateRestorePoint))]
    private async Task CreateRestorePointAsync() {
        // Set before awaiting so the command disables itself, and the finally block re-enables it
        // even if creation throws.
        IsCreatingRestorePoint = true;
        RestorePointStatus = L.Get("winapp.restorePoint.creating");
        try { RestorePointStatus = AppServices.RestorePointText(await AppServices.Current.CreateRestorePointAsync(CancellationToken.None)); } finally { IsCreatingRestorePoint = false; }
    }

    [RelayCommand]
    private async Task ExportReportAsync() {
        try {
            // A null name leaves the status unchanged. Only IO, access and COM errors become the
            // failure message, and any other exception propagates.
            var name = await ReportSaver.ExportAsync(MainWindow.Instance);
            if (name != null) ExportStatus = L.Format("winapp.report.saved", ("name", name));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException) { ExportStatus = L.Get("winapp.report.failed"); }
    }

    private static string LastRestorePointText() {
        var settings = AppServices.Current.Settings.Current;
        // Shows the never text when no timestamp is stored or the stored outcome is not a
        // RestorePointStatus name.
        if (settings.LastRestorePointAt is not { } at || !Enum.TryParse<RestorePointStatus>(settings.LastRestorePointOutcome, out var outcome)) return L.Get("winapp.restorePoint.never");
        // Converts the stored time to local time and formats it with the short date and time
        // pattern.
        return L.Format("winapp.restorePoint.last", ("time", at.ToLocalTime().ToString("g")), ("result", AppServices.RestorePointText(outcome)));
    }

    /// <summary>
    /// Both link commands open the page for the current locale through the Windows launcher.
    /// </summary>
    [RelayCommand]
    private async Task OpenReportViewerAsync() =>
        await global::Windows.System.Launcher.LaunchUriAsync(WebLinks.ReportViewer(L.Locale));

    [RelayCommand]
    private async Task OpenHelpAsync() =>
        await global::Windows.System.Launcher.LaunchUriAsync(WebLinks.Support(L.Locale));
}
