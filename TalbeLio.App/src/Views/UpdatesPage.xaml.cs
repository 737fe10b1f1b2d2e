/*
 * Asks the user to confirm before the updates page runs its update command on the selected items.
 * The page owns one view model; the click handler checks the selection count and whether the
 * command can run, shows a localized dialog, and runs the command only on the primary button.
 */
using System;
using TalbeLio.App.Services;
using TalbeLio.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace TalbeLio.App.Views;

public sealed partial class UpdatesPage : Page
{
    public UpdatesViewModel ViewModel { get; } = new();

    public UpdatesPage() => InitializeComponent();

    private async void OnUpdateClick(object sender, RoutedEventArgs e)
    {
        int count = ViewModel.SelectedCount;
        // Returns before any dialog appears when nothing is selected or the command cannot run.
        if (count == 0 || !ViewModel.UpdateSelectedCommand.CanExecute(null))
        {
            return;
        }
        // XamlRoot ties the dialog to this page's window, and Close is the default button, so
        // pressing Enter cancels.
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Style = Ui.DialogStyle(),
            RequestedTheme = ActualTheme,
            Title = L.Format("winapp.updates.confirmTitle", ("count", count)),
            Content = new TextBlock { Text = L.Get("winapp.updates.confirmBody"), TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = L.Get("winapp.updates.updateSelected"),
            CloseButtonText = L.Get("app.common.cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        var result = await dlg.ShowAsync();
        // Any other result, such as cancel or dismissal, leaves the selection untouched.
        if (result == ContentDialogResult.Primary)
        {
            await ViewModel.UpdateSelectedCommand.ExecuteAsync(null);
        }
    }
}
