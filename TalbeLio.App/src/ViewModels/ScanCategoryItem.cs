/*
 * One observable row of a scan category list, keeping a rule id, a title, a found-text string and
 * a state from which bindable flags and a state label are derived.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TalbeLio.App.Services;

namespace TalbeLio.App.ViewModels;

public sealed partial class ScanCategoryItem : ObservableObject
{
    /// <summary>
    /// Setting State also raises change notifications for the three flags and StateText, so
    /// bindings to them refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWaiting), nameof(IsChecking), nameof(IsDone), nameof(StateText))]
    private ScanRowState _state;

    [ObservableProperty]
    private string _foundText;

    public ScanCategoryItem(string ruleId, string title)
    {
        RuleId = ruleId;
        Title = title;
        _foundText = string.Empty;
    }

    public string RuleId { get; }
    public string Title { get; }

    public bool IsWaiting => State == ScanRowState.Waiting;
    public bool IsChecking => State == ScanRowState.Checking;
    public bool IsDone => State == ScanRowState.Done;

    /// <summary>
    /// Any state other than Checking or Done, Waiting included, falls to the waiting label.
    /// </summary>
    public string StateText => State switch
    {
        ScanRowState.Checking => L.Get("winapp.scan.checking"),
        ScanRowState.Done => L.Get("winapp.scan.done"),
        _ => L.Get("winapp.scan.waiting"),
    };
}
