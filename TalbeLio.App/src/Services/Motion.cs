using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI.ViewManagement;
using WinRT;

namespace TalbeLio.App.Services;

/// <summary>
/// Motion helpers: durations come from the app's resources; page transitions and
/// connected animations respect the system's animations-enabled setting.
/// </summary>
public static class Motion
{
    private static readonly UISettings UiSettings =
        new();

    /// <summary>
    /// Any failure reading the setting is treated as animations off.
    /// </summary>
    public static bool Enabled { get { try { return UiSettings.AnimationsEnabled; } catch (Exception) { return false; } } }

    /// <summary>Milliseconds from the app resource CsDur{name}Ms, or the fallback.</summary>
    public static double DurationMs(string name, double fallback)
    {
        // Only a double resource counts; an integer or string value falls back.
        return Application.Current.Resources.TryGetValue($"CsDur{name}Ms",
            out var value) && value is double d ? d : fallback;
    }

    public static NavigationTransitionInfo PageTransition() =>
        Enabled ? new EntranceNavigationTransitionInfo() : new SuppressNavigationTransitionInfo();

    /// <summary>Cubic ease-out curve.</summary>
    public static double EaseOut(double t) => 1 - Math.Pow(1 - Math.Clamp(t, 0, 1), 3);

    /// <summary>Connected animation between list rows and details.</summary>
    public static void Prepare(string key, UIElement source)
    {
        if (!Enabled) return;
        ConnectedAnimationService.GetForCurrentView().PrepareToAnimate(key, source);
    }

    public static void TryStart(string key, UIElement destination)
    {
        var animation = ConnectedAnimationService.GetForCurrentView().GetAnimation(key);
        if (animation == null) return;
        // A prepared animation is cancelled rather than left pending when motion is off at the
        // destination.
        if (!Enabled)
        {
            animation.Cancel();
            return;
        }

        animation.Configuration = new DirectConnectedAnimationConfiguration();
        animation.TryStart(destination);
    }
}
