/*
 * Drives the home screen. Refresh reads the system drive size and the saved settings to set the
 * storage bar, the status and last-scan texts, and the reclaimable figure, then fills the forecast
 * texts. ScanAsync builds one row per scan rule in catalog order and records each rule's row
 * index. It then runs the service scan, whose progress callback uses that index to set row states
 * and copies counts from the live tally. The scan always ends by resetting the scanning state and
 * calling Refresh. Review only raises ReviewRequested, and is enabled only when idle with findings
 * present.
 */
using System.Collections.ObjectModel;
using TalbeLio.App.Services;
using TalbeLio.Core.Model;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TalbeLio.App.ViewModels;

/// <summary>
/// Storage status + the category scan, wired to the engine.
/// </summary>
public sealed partial class HomeViewModel : ObservableObject
{
    private readonly AppServices _services = AppServices.Current;
    /// <summary>
    /// Created at the start of each scan and disposed and set to null in its finally block, so it
    /// is null whenever no scan runs.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cts;

    /// <summary>Raised when the user asks to review the scan results.</summary>
    public event EventHandler? ReviewRequested;

    [ObservableProperty] private double _usedFraction;      // 0..1 bar length
    [ObservableProperty] private double _reclaimFraction;   // 0..1 safe-reclaimable accent
    [ObservableProperty] private string _freeText = string.Empty;
    [ObservableProperty] private string _freeOfTotalText = string.Empty;
    [ObservableProperty] private string _ringAutomationName = string.Empty;
    [ObservableProperty] private string _statusTitle = string.Empty;
    [ObservableProperty] private string _lastScanText = string.Empty;
    [ObservableProperty] private string _reclaimableValue = "—";
    [ObservableProperty] private string _reclaimableCaption = string.Empty;
    [ObservableProperty] private double _progressValue;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _forecastText = string.Empty;
    [ObservableProperty] private string _forecastDetail = string.Empty;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasResultMessage))] private string? _resultMessage;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasError))] private string? _errorText;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand), nameof(ReviewCommand))] private bool _isScanning;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ReviewCommand))] private bool _hasResults;

    /// <summary>Hidden when empty.</summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorText);
    /// <summary>An empty message does not show the box.</summary>
    public bool HasResultMessage => !string.IsNullOrEmpty(ResultMessage);
    public bool IsIdle => !IsScanning;

    public ObservableCollection<ScanCategoryItem> ScanRows { get; } = [];
    /// <summary>
    /// Maps a rule id to its row position. It is rebuilt on every scan so OnProgress can find the
    /// current rule's row.
    /// </summary>
    private Dictionary<string, int> _ruleIndex = new(StringComparer.Ordinal);

    /// <summary>
    /// Fills every display property as soon as the view model is created.
    /// </summary>
    public HomeViewModel() => Refresh();

    /// <summary>Storage status + last-scan text + safe reclaimable.</summary>
    public void Refresh()
    {
        var (total, free) = _services.SystemDrive();
        var settings = _services.Settings.Current;

        var reclaimable = settings.LastScanReclaimableBytes ?? 0L;
        if (total > 0)
        {
            // Example: total 500 GB and free 100 GB give 400/500 = 0.8.
            var usedFrac = Math.Clamp((double)(total - free) / total, 0.0, 1.0);
            UsedFraction = usedFrac;
            // Capped at the used fraction so the reclaimable accent never runs past the used bar.
            // For example, 50 GB reclaimable on 500 GB gives 0.1.
            ReclaimFraction = Math.Clamp((double)reclaimable / total, 0.0, usedFrac);
            FreeText = L.Bytes(free);
            FreeOfTotalText = L.Format("winapp.home.freeOfTotal",
                ("free", L.Bytes(free)), ("total", L.Bytes(total)));
            RingAutomationName = L.Format("winapp.home.storageRing",
                ("free", L.Bytes(free)), ("total", L.Bytes(total)));
        }
        else
        {
            // A total of zero or less means the size is unknown, so both bars are emptied and the
            // texts show the not-measured label.
            UsedFraction = ReclaimFraction = 0.0;
            FreeText = "—";
            FreeOfTotalText = L.Get("app.performance.verdict.notMeasured.label");
            RingAutomationName = L.Get("app.home.storage") + ": " + FreeOfTotalText;
        }

        // "Good" needs at least 15% free. For example, 100 GB of 500 GB is 20%, which is good. A
        // zero total always shows attention.
        StatusTitle = total > 0 && (free * 100.0 / total) >= 15
            ? L.Get("app.home.statusGood") : L.Get("app.home.statusAttention");
        LastScanText = settings.LastScanAt is { } at
            ? L.Format("app.home.lastScan", ("time", at.ToLocalTime().ToString("g")))
            : L.Get("app.home.neverScanned");
        ReclaimableValue = settings.LastScanReclaimableBytes is { } r ? L.Bytes(r) : "—";
        ReclaimableCaption = settings.LastScanReclaimableBytes is null
            ? L.Get("winapp.home.reclaimableNone") : L.Get("winapp.home.reclaimableSafe");
        // Read from the service's findings, so the Review command updates whenever Refresh runs,
        // including after a scan.
        HasResults = _services.LastFindings.Count > 0;
        ErrorText = _services.PackError;
        UpdateForecast();
    }

    private void UpdateForecast()
    {
        // Null becomes 0 and the value is cut toward zero, so 12.9 shows as "12", written in the
        // UI culture.
        static string Days(double? v) => ((long)(v ?? 0)).ToString(System.Globalization.CultureInfo.CurrentUICulture);
        Core.Forecast.StorageForecast result;
        // On an I/O or access error, the forecaster runs on an empty sample set with its standard
        // limits, so the forecast texts are still filled.
        try { result = _services.ForecastSystemDrive(); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { result = Core.Forecast.StorageForecaster.Forecast([], 0, 0.95, Core.Forecast.StorageForecaster.MinSamples, Core.Forecast.StorageForecaster.MinSpanDays, Core.Forecast.StorageForecaster.MaxHorizonDays); }
        var basis = L.Format("winapp.forecast.basis", ("samples", result.Samples), ("days", Days(result.SpanDays)));
        switch (result.Status)
        {
            case Core.Forecast.ForecastStatus.NotDeclining:
                ForecastText = L.Get("winapp.forecast.notDeclining"); ForecastDetail = basis; break;
            case Core.Forecast.ForecastStatus.Forecast:
                ForecastText = L.Format("winapp.forecast.forecast", ("days", Days(result.DaysEstimate)), ("earliest", Days(result.DaysEarliest)), ("latest", Days(result.DaysLatest)));
                // The rate is shown as an absolute size per day, so a falling slope appears as a
                // positive amount.
                ForecastDetail = $"{basis} · {L.Format("winapp.forecast.rate", ("size", L.Bytes((long)Math.Abs(result.SlopeBytesPerDay ?? 0.0))))}"; break;
            default:
                // Each known reason picks its own message. Too few samples and too short a span
                // share one message. Any other reason shows the invalid text.
                ForecastText = result.Reason is "too-few-samples" or "span-too-short" ? L.Format("winapp.forecast.tooFew", ("samples", result.Samples), ("min", Core.Forecast.StorageForecaster.MinSamples), ("days", Days(result.SpanDays)), ("minDays", 3)) : result.Reason == "low-confidence" ? L.Get("winapp.forecast.lowConfidence") : result.Reason == "beyond-horizon" ? L.Get("winapp.forecast.beyondHorizon") : L.Get("winapp.forecast.invalid");
                ForecastDetail = L.Get("winapp.forecast.privacy"); break;
        }
    }

    /// <summary>
    /// A scan needs a matcher and no scan in progress. CanExecute is re-evaluated when IsScanning
    /// changes.
    /// </summary>
    private bool CanScan() => !IsScanning && _services.Matcher is not null;

    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task ScanAsync()
    {
        // Setting this first disables both Scan and Review for the whole run.
        IsScanning = true;
        ResultMessage = null;
        _cts = new System.Threading.CancellationTokenSource();
        ScanRows.Clear();
        var rules = _services.ScanRules; // presented catalog order
        _ruleIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        // Rows follow catalog order, and row i matches rule i. If an id repeats, both rows are
        // added but the index keeps the later position.
        for (int i = 0; i < rules.Count; i++)
        {
            var rule = rules[i];
            _ruleIndex[rule.Id] = i;
            ScanRows.Add(new ScanCategoryItem(rule.Id, RuleTitle(rule.I18nKey, rule.Id)));
        }
        ProgressValue = 0;
        ProgressText = L.Get("app.scan.scanning");
        try
        {
            // Progress<T> posts OnProgress to the context it was created on, so row updates happen
            // there rather than on the scan's thread.
            var progress = new Progress<Engine.Scanning.ScanProgress>(OnProgress);
            var findings = await _services.ScanAsync(progress, _cts.Token);
            // On success every row is marked done, whatever the last progress report showed.
            foreach (var row in ScanRows) row.State = ScanRowState.Done;
            UpdateFoundTexts();
            ProgressValue = 100;
            ResultMessage = findings.Count == 0
                ? L.Get("app.scan.nothingFound") : L.Get("app.scan.complete");
        }
        catch (OperationCanceledException)
        {
            // A cancelled scan leaves no rows behind. Other exceptions pass on after the finally
            // block runs.
            ScanRows.Clear();
            ResultMessage = L.Get("winapp.scan.cancelled");
        }
        finally
        {
            // Runs on success, on cancellation and on failure. Refresh then updates the last-scan
            // text, the reclaimable figure and HasResults.
            IsScanning = false;
            _cts.Dispose();
            _cts = null;
            Refresh();
        }
    }

    /// <summary>Rows before the current rule are done, the current one is checking, the rest waiting.</summary>
    private void OnProgress(Engine.Scanning.ScanProgress p)
    {
        ProgressText = L.Format("winapp.scan.checkedFiles", ("count", p.FilesExamined));
        // Reports with no current rule, or an unknown one, only update the file count and the
        // found texts.
        if (p.CurrentRuleId is { } current && _ruleIndex.TryGetValue(current, out var idx))
        {
            for (int i = 0; i < ScanRows.Count; i++)
                ScanRows[i].State = i < idx ? ScanRowState.Done
                    : i == idx ? ScanRowState.Checking : ScanRowState.Waiting;
            // Progress counts the rows finished before the current one. For example, 4 rows with
            // current index 2 give 50.
            ProgressValue = ScanRows.Count == 0 ? 0 : idx * 100.0 / ScanRows.Count;
        }
        UpdateFoundTexts();
    }

    private void UpdateFoundTexts()
    {
        foreach (var row in ScanRows)
        {
            // A row with no tally entry, or a zero count, keeps its earlier text.
            if (_services.LiveTally.TryGetValue(row.RuleId, out var t) && t.Count > 0)
                row.FoundText = L.Format("winapp.scan.found", ("count", t.Count), ("size", L.Bytes(t.Bytes)));
        }
    }

    [RelayCommand]
    private void CancelScan() => _cts?.Cancel();

    private bool CanReview() => !IsScanning && HasResults;

    [RelayCommand(CanExecute = nameof(CanReview))]
    private void Review() => ReviewRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>i18n key rules.&lt;key&gt;.title, falling back to the id.</summary>
    internal static string RuleTitle(string i18nKey, string fallback)
    {
        var key = "rules." + i18nKey + ".title";
        var value = L.Get(key);
        // A result equal to the key is treated as a missing translation, so the rule id is shown
        // instead.
        return value == key ? fallback : value;
    }

    /// <summary>
    /// Builds the label key from the risk's wire form.
    /// </summary>
    public static string RiskLabel(Risk r) => L.Get("app.risk." + r.ToWire() + ".label");
}
