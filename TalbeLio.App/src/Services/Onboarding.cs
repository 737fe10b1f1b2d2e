/*
 * Runs a first-run tour of three dialogs, unless settings say it was already seen or a run is in
 * progress. Each step shows a caption with the step and total, a body text, a primary Next button
 * (Start on the last step) and a Skip button. Any result other than the primary button ends the
 * tour early.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TalbeLio.App.Services;

/// <summary>
/// Three-step first-run tour, shown once; it is marked as seen however it ends.
/// </summary>
public static class Onboarding
{
    private static bool _running;

    public static async Task ShowIfNeededAsync(XamlRoot root, ElementTheme theme)
    {
        var settings = AppServices.Current.Settings;
        if (settings.Current.SeenOnboarding || _running) return;
        // The flag is set before the first await, so a second call made while a dialog is open
        // returns at once.
        _running = true;
        try
        {
            for (var step = 1; step <= 3; step++)
            {
                var content = new StackPanel { Spacing = 12, MaxWidth = 440 };
                content.Children.Add(new TextBlock
                {
                    Text = L.Format("winapp.onboarding.progress",
                        ("step", step), ("total", 3)),
                    Style = (Style)Application.Current.Resources["CsCaption"],
                });
                content.Children.Add(new TextBlock
                {
                    Text = L.Get($"winapp.onboarding.step{step}Body"),
                    TextWrapping = TextWrapping.Wrap,
                });
                var dialog = new ContentDialog
                {
                    XamlRoot = root,
                    Style = Ui.DialogStyle(),
                    Title = L.Get($"winapp.onboarding.step{step}Title"),
                    Content = content,
                    PrimaryButtonText = L.Get(step < 3 ? "winapp.onboarding.next" : "winapp.onboarding.start"),
                    CloseButtonText = L.Get("winapp.onboarding.skip"),
                    DefaultButton = ContentDialogButton.Primary,
                    RequestedTheme = theme,
                };
                // Skip, or closing the dialog any other way, breaks out; pressing Start on step 3
                // ends the loop normally.
                if (await dialog.ShowAsync() != ContentDialogResult.Primary) break;
            }
        }
        finally
        {
            // Because this runs in finally, finishing, skipping or an exception from a dialog all
            // save the seen flag, so the tour is not shown again.
            settings.Current.SeenOnboarding = true;
            settings.Save();
            TestHooks.Event("onboarding", "done");
            _running = false;
        }
    }
}
