using System;
using TalbeLio.App.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace TalbeLio.App.Views;

public sealed partial class StartupPage : Page
{
    public ViewModels.StartupViewModel ViewModel { get; } = new();
    /// <summary>
    /// True only while code moves a switch back after a cancel or failed apply.
    /// </summary>
    private bool _reverting;

    public StartupPage() => InitializeComponent();

    /// <summary>
    /// A switch change is confirmed before anything is written. Entries that need
    /// elevation get an extra note in the dialog. Cancelling, or a failed apply, snaps
    /// the switch back to the entry's real state without handling the toggle again.
    /// </summary>
    private async void OnToggled(object sender, RoutedEventArgs e)
    {
        if (_reverting) return;
        if (sender is not ToggleSwitch sw || sw.Tag is not ViewModels.StartupItemViewModel item) return;

        bool enabling = sw.IsOn;
        // Stops the handler when the switch already matches the entry, such as when a OneWay
        // binding refresh sets IsOn.
        if (enabling == item.Entry.Enabled) return;

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = L.Get("app.startup.explain"), TextWrapping = TextWrapping.Wrap });
        if (item.RequiresElevation)
            panel.Children.Add(new TextBlock { Text = L.Get("winapp.startup.machineScope"), TextWrapping = TextWrapping.Wrap });

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Style = Ui.DialogStyle(),
            RequestedTheme = ActualTheme,
            Title = item.Name,
            Content = panel,
            PrimaryButtonText = L.Get(enabling ? "app.startup.enable" : "app.startup.disable"),
            CloseButtonText = L.Get("app.common.cancel"),
            DefaultButton = ContentDialogButton.Close
        };
        // The apply runs only after the primary button; && skips it on cancel. Either a cancel or
        // a false result from ApplyAsync leaves confirmed false.
        var confirmed = await dialog.ShowAsync() == ContentDialogResult.Primary
                        && await ViewModel.ApplyAsync(item, enabling);
        if (!confirmed)
        {
            // Setting IsOn raises Toggled again; the flag makes that nested call return at once
            // instead of opening a second dialog.
            _reverting = true;
            sw.IsOn = item.Entry.Enabled;
            _reverting = false;
        }
    }
}
