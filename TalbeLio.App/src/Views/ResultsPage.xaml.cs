/*
 * Drives the results page: a risk teaching tip that opens once per user, a confirmation dialog
 * before cleaning, and a dialog explaining why some items were not selected. When the page loads,
 * the tip opens only if there are results and settings do not yet record that it was seen. Closing
 * the tip stores that flag. The clean handler builds its dialog from the view model's summary,
 * admin flag and restore-point suggestion, then passes the checkbox choice to the view model
 * before running the clean command.
 */
using TalbeLio.App.Services;
using TalbeLio.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace TalbeLio.App.Views;

public sealed partial class ResultsPage : Page
{
    /// <summary>
    /// Created with the page, so it already exists when the constructor and the handlers read it.
    /// </summary>
    public ResultsViewModel ViewModel { get; } = new();

    public ResultsPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Motion.TryStart("cs.reclaimable", FooterSizeText);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The tip opens by itself only when there are results and it has not been seen; the help
        // button opens it at any time.
        if (!ViewModel.IsEmpty && !AppServices.Current.Settings.Current.SeenRiskTip)
        {
            RiskTip.IsOpen = true;
        }
    }

    private void OnRiskHelpClick(object sender, RoutedEventArgs e)
    {
        RiskTip.IsOpen = true;
    }

    private void OnRiskTipClosed(TeachingTip sender, TeachingTipClosedEventArgs args)
    {
        var store = AppServices.Current.Settings;
        // The tip can be reopened through the help button after it was already seen, so this guard
        // avoids saving settings again on every later close.
        if (store.Current.SeenRiskTip)
        {
            return;
        }

        store.Current.SeenRiskTip = true;
        store.Save();
    }

    private void OnGoHomeClick(object sender, RoutedEventArgs e)
    {
        MainWindow.Instance?.Navigate("home");
    }

    private async void OnCleanClick(object sender, RoutedEventArgs e)
    {
        // Pre-clean confirmation dialog with summary + optional restore point.
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = L.Get("app.clean.confirmBody"),
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = ViewModel.Summary,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
        });

        // The admin warning is added only when the current selection needs elevation.
        if (ViewModel.SelectionNeedsAdmin)
        {
            panel.Children.Add(new TextBlock
            {
                Text = L.Get("winapp.clean.adminConfirm"),
                TextWrapping = TextWrapping.Wrap
            });
        }

        // This stays null when no restore point is suggested, so the later read falls back to
        // false.
        CheckBox? restoreCheck = null;
        if (ViewModel.SuggestRestorePoint)
        {
            restoreCheck = new CheckBox
            {
                Content = L.Get("winapp.restorePoint.checkbox"),
                IsChecked = true
            };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(restoreCheck, "RestorePointCheckBox");
            panel.Children.Add(restoreCheck);
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Style = Ui.DialogStyle(),
            Title = L.Get("app.clean.confirmTitle"),
            Content = panel,
            PrimaryButtonText = L.Get("app.clean.button"),
            CloseButtonText = L.Get("app.common.cancel"),
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = ActualTheme
        };
        var result = await dialog.ShowAsync();
        // The command state is checked again after the await, because it can change while the
        // dialog is open; in that case nothing is cleaned.
        if (result != ContentDialogResult.Primary || !ViewModel.CleanCommand.CanExecute(null))
        {
            return;
        }

        // IsChecked is a nullable bool, so an indeterminate state and a missing checkbox both
        // become false.
        ViewModel.CreateRestorePointFirst = restoreCheck?.IsChecked ?? false;
        await ViewModel.CleanCommand.ExecuteAsync(null);
    }

    private async void OnWhyNotClick(object sender, RoutedEventArgs e)
    {
        // "Why weren't these selected?" — the safety rules behind the selection.
        var panel = new StackPanel { Spacing = 12, MaxWidth = 480 };
        // Each of the five keys gets the same prefix and is shown as its own wrapped paragraph.
        foreach (var key in new[] { "whyProtected", "whyUserMedia", "whyLocked", "whyCloud", "whyAdmin" })
        {
            panel.Children.Add(new TextBlock
            {
                Text = L.Get("winapp.help." + key),
                TextWrapping = TextWrapping.Wrap
            });
        }

        panel.Children.Add(new HyperlinkButton
        {
            Content = L.Get("winapp.help.link"),
            NavigateUri = TalbeLio.Core.Links.WebLinks.Support(L.Locale),
            Padding = new Thickness(0)
        });

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Style = Ui.DialogStyle(),
            Title = L.Get("winapp.help.whyTitle"),
            Content = new ScrollViewer { Content = panel, MaxHeight = 420 },
            CloseButtonText = L.Get("app.common.ok"),
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = ActualTheme
        };
        await dialog.ShowAsync();
    }
}
