/*
 * Shows one of four badge elements for a risk level stored as a wire string, and puts its
 * localized label in both the visible text and the control's accessible name. Apply recomputes
 * everything from Level, and the property's change callback calls it on every Level change.
 */
using TalbeLio.App.Services;
using TalbeLio.Core.Model;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace TalbeLio.App.Controls;

/// <summary>Risk badge; the accessible name is the localized risk label.</summary>
public sealed partial class RiskBadge : UserControl
{
    public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(
        nameof(Level), typeof(string), typeof(RiskBadge), new PropertyMetadata("info",
            (d, _) => ((RiskBadge)d).Apply()));

    public RiskBadge()
    {
        InitializeComponent();
        // The default "info" raises no change callback, so without this call the badges keep their
        // markup state until Level changes; it must follow InitializeComponent because Apply uses
        // the named elements.
        Apply();
    }

    /// <summary>safe | review | caution | info (wire value), or a Risk via <see cref="Risk"/>.</summary>
    public string Level
    {
        get => (string)GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }

    public Risk Risk
    {
        // Strings outside the four wire values fall back to Info instead of being parsed, so
        // "danger" shows the Info badge.
        get => Level is "safe" or "review" or "caution" or "info" ? RiskExtensions.ParseRisk(Level) : Risk.Info;
        set => Level = value.ToWire();
    }

    private void Apply()
    {
        var risk = Risk;
        SafeBadge.Visibility = risk == Risk.Safe ? Visibility.Visible : Visibility.Collapsed;
        ReviewBadge.Visibility = risk == Risk.Review ? Visibility.Visible : Visibility.Collapsed;
        CautionBadge.Visibility = risk == Risk.Caution ? Visibility.Visible : Visibility.Collapsed;
        InfoBadge.Visibility = risk == Risk.Info ? Visibility.Visible : Visibility.Collapsed;
        // The key embeds the risk's wire form, so one naming pattern covers all four levels.
        var label = L.Get("app.risk." + risk.ToWire() + ".label");
        TextBlock text = risk switch
        {
            Risk.Safe => SafeBadgeText,
            Risk.Review => ReviewBadgeText,
            Risk.Caution => CautionBadgeText,
            _ => InfoBadgeText
        };
        text.Text = label;
        AutomationProperties.SetName(this, label);
    }
}
