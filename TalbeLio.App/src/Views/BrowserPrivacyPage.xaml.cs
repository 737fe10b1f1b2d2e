/*
 * Code-behind for a page where the user picks a browser profile to clear and confirms the
 * clearing. Per-profile buttons carry their profile in Tag, and the page passes it to the view
 * model. The clear button asks for confirmation before running the view model's command.
 */
using System;
using TalbeLio.App.Services;
using TalbeLio.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TalbeLio.App.Views;

public sealed partial class BrowserPrivacyPage : Page
{
    public BrowserPrivacyViewModel ViewModel { get; } = new();

    public BrowserPrivacyPage()
    {
        InitializeComponent();
    }

    private void OnOpenClearPageClick(object sender, RoutedEventArgs e)
    {
        // Clicks from elements whose Tag holds no profile are ignored.
        if (sender is FrameworkElement element && element.Tag is BrowserProfileViewModel profile)
        {
            ViewModel.OpenClearPage(profile);
        }
    }

    private async void OnClearClick(object sender, RoutedEventArgs e)
    {
        // This check runs first so that no dialog appears when the command cannot run.
        if (!ViewModel.ClearSelectedCommand.CanExecute(null))
        {
            return;
        }

        ContentDialog dialog = new()
        {
            XamlRoot = XamlRoot,
            Style = Ui.DialogStyle(),
            RequestedTheme = ActualTheme,
            Title = L.Get("winapp.browsers.confirmTitle"),
            Content = new TextBlock
            {
                Text = L.Get("winapp.browsers.confirmBody"),
                TextWrapping = TextWrapping.Wrap
            },
            PrimaryButtonText = L.Get("winapp.browsers.clearSelected"),
            CloseButtonText = L.Get("app.common.cancel"),
            DefaultButton = ContentDialogButton.Close
        };

        // Only the primary button runs the command, and closing the dialog any other way leaves
        // the data untouched.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            await ViewModel.ClearSelectedCommand.ExecuteAsync(null);
        }
    }
}
