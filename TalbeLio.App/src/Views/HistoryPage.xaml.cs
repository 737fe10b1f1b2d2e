/*
 * Handles undo clicks on the history list: the clicked element's Tag supplies the operation, the
 * view model's undo command must accept it, and admin operations need a confirmation dialog before
 * the command runs.
 */
using TalbeLio.App.Services;
using TalbeLio.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TalbeLio.App.Views;

/// <summary>
/// Log/history of archived (restorable) cleanup actions and the status of administrator
/// mode.
/// </summary>
public sealed partial class HistoryPage : Page
{
    public HistoryViewModel ViewModel { get; } = new();

    public HistoryPage() => InitializeComponent();

    private async void OnUndoClick(object sender, RoutedEventArgs e)
    {
        // Clicks whose sender carries no OperationItem in its Tag, or which the command rejects,
        // do nothing.
        if (sender is FrameworkElement element && element.Tag is OperationItem item && ViewModel.UndoCommand.CanExecute(item))
        {
            if (item.IsAdmin)
            {
                var dialog = new ContentDialog
                {
                    XamlRoot = XamlRoot, Style = Ui.DialogStyle(),
                    Title = L.Get("app.undo.title"),
                    Content = new TextBlock { Text = L.Get("winapp.history.adminDescription"), TextWrapping = TextWrapping.Wrap },
                    PrimaryButtonText = L.Get("winapp.history.restore"),
                    CloseButtonText = L.Get("app.common.cancel"),
                    DefaultButton = ContentDialogButton.Primary,
                    RequestedTheme = ActualTheme,
                };
                // Cancel or any other non-primary result abandons the undo.
                if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                {
                    return;
                }
            }

            // Non-admin items reach this line directly, without a dialog.
            await ViewModel.UndoCommand.ExecuteAsync(item);
        }
    }
}
