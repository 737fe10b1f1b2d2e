/*
 * Wraps engine data about installed applications and leftover files into view models for display,
 * replacing missing values with empty strings or placeholders and building localized text through
 * L. AppItem derives everything from one InstalledApp. LeftoverItem fixes its values at
 * construction except the selection flag, which raises change notifications.
 */
using TalbeLio.App.Services;
using TalbeLio.Core.Model;
using TalbeLio.Engine.Apps;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalbeLio.App.ViewModels;

public sealed record AppItem(InstalledApp App)
{
    public string Name => App.Name;
    public string Publisher => App.Publisher ?? string.Empty;
    public string Version => App.Version ?? string.Empty;
    /// <summary>
    /// Falls back to "?" for a null or empty name; "notepad" gives "N".
    /// </summary>
    public string Initial => string.IsNullOrEmpty(Name) ? "?" : char.ToUpperInvariant(Name[0]).ToString();
    public string Size => App.EstimatedSizeBytes is { } bytes ? L.Bytes(bytes) : "—";

    /// <summary>
    /// Any source other than the three listed maps to the msix key.
    /// </summary>
    public string Source => L.Get("winapp.apps.source." + App.Source switch
    {
        InstalledAppSource.Machine => "machine",
        InstalledAppSource.Machine32 => "machine32",
        InstalledAppSource.User => "user",
        _ => "msix"
    });

    public string Dates
    {
        get
        {
            var dates = new List<string>();
            if (App.InstallDate is { } installed)
            {
                dates.Add(L.Format("winapp.apps.installed", ("date", installed.ToString("d"))));
            }
            if (App.LastUsed is { } lastUsed)
            {
                // Last-used time is converted to local time before formatting; the install date is
                // formatted as stored.
                dates.Add(L.Format("winapp.apps.lastUsed", ("date", lastUsed.ToLocalTime().ToString("d"))));
            }
            return string.Join(" · ", dates);
        }
    }

    /// <summary>
    /// Empty parts are dropped so no stray separators appear; with no publisher this gives "1.0 ·
    /// &lt;source&gt;".
    /// </summary>
    public string Details => string.Join(" · ", new[] { Publisher, Version, Source }.Where(s => s.Length > 0));
    public string UninstallAutomationName => L.Get("winapp.apps.uninstall") + " " + Name;
}

public sealed partial class LeftoverItem(
    LeftoverCandidate candidate,
    IReadOnlyList<FileSnapshot> files,
    bool reviewable) : ObservableObject
{
    public LeftoverCandidate Candidate { get; } = candidate;
    public IReadOnlyList<FileSnapshot> Files { get; } = files;
    public string Path => Candidate.Path;
    /// <summary>
    /// Summed over every snapshot's reclaimable bytes, recomputed on each read.
    /// </summary>
    public string Size => L.Bytes(Files.Sum(f => f.ReclaimableBytes));
    public string Reason => L.Get(Candidate.Confidence == LeftoverConfidence.High ? "winapp.apps.leftoverConfidence.high" : "winapp.apps.leftoverConfidence.medium");
    public bool IsReviewable { get; } = reviewable;
    public bool IsProtected => !IsReviewable;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    public string ProtectedText => L.Get("winapp.apps.leftoverProtected");
    public string AutomationName => $"{Path}, {Size}, {Reason}";
}
