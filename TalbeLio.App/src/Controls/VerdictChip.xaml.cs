/*
 * Shows one chip for a verdict string by mapping it to one of five states, making only that
 * state's chip element visible and setting its text. Setting Verdict reruns Apply through the
 * property-changed callback.
 */
using TalbeLio.App.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace TalbeLio.App.Controls;

public sealed partial class VerdictChip : UserControl
{
    public static readonly DependencyProperty VerdictProperty =
        DependencyProperty.Register(nameof(Verdict), typeof(string), typeof(VerdictChip),
            new PropertyMetadata(string.Empty, (d, _) => ((VerdictChip)d).Apply()));

    public VerdictChip()
    {
        InitializeComponent();
        // The callback does not fire for the default empty value, so this call is what first shows
        // the not-measured chip.
        Apply();
    }

    public string Verdict
    {
        get => (string)GetValue(VerdictProperty);
        set => SetValue(VerdictProperty, value);
    }

    private void Apply()
    {
        // Unknown or absent values show the not-measured chip.
        string state = Verdict switch
        {
            "improved"     => "improved",
            "regressed"    => "regressed",
            "no-change"    => "noChange",
            "inconclusive" => "inconclusive",
            _              => "notMeasured",
        };

        // Exactly one chip ends up visible, because state holds one of five values and each line
        // tests a different one.
        ImprovedChip.Visibility      = state == "improved"    ? Visibility.Visible : Visibility.Collapsed;
        RegressedChip.Visibility     = state == "regressed"   ? Visibility.Visible : Visibility.Collapsed;
        NoChangeChip.Visibility      = state == "noChange"    ? Visibility.Visible : Visibility.Collapsed;
        InconclusiveChip.Visibility  = state == "inconclusive"? Visibility.Visible : Visibility.Collapsed;
        NotMeasuredChip.Visibility   = state == "notMeasured" ? Visibility.Visible : Visibility.Collapsed;

        // For example, "no-change" gives the key app.performance.verdict.noChange.label. The same
        // text also becomes the control's accessible name.
        string label = L.Get($"app.performance.verdict.{state}.label");
        TextBlock txt = state switch
        {
            "improved"      => ImprovedChipText,
            "regressed"     => RegressedChipText,
            "noChange"      => NoChangeChipText,
            "inconclusive"  => InconclusiveChipText,
            _               => NotMeasuredChipText,
        };
        txt.Text = label;
        AutomationProperties.SetName(this, label);
    }
}
