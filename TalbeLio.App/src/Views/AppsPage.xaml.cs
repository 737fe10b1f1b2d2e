using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using TalbeLio.App.Services;
using TalbeLio.App.ViewModels;
using TalbeLio.Engine.Apps;

namespace TalbeLio.App.Views
{
    public sealed partial class AppsPage : Page
    {
        public AppsViewModel ViewModel { get; } = new();

        public AppsPage()
        {
            this.InitializeComponent();
        }

        private async void OnUninstallClick(object sender, RoutedEventArgs e)
        {
            // Rows bind their AppItem to Tag; any other sender, or a Tag of another type, is
            // ignored.
            if (sender is not FrameworkElement { Tag: AppItem app })
            {
                return;
            }

            var panel = new StackPanel { Spacing = 12 };
            // MSIX packages get a generic confirmation text. Every other source gets one that
            // names the app.
            panel.Children.Add(new TextBlock
            {
                Text = app.App.Source == InstalledAppSource.Msix
                    ? L.Get("winapp.apps.confirmMsix")
                    : L.Format("winapp.apps.confirmBody", ("name", app.Name)),
                TextWrapping = TextWrapping.Wrap,
            });

            // Close is the default, so Enter cancels instead of uninstalling.
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Style = Ui.DialogStyle(),
                RequestedTheme = ActualTheme,
                Title = L.Format("winapp.apps.confirmTitle", ("name", app.Name)),
                Content = panel,
                PrimaryButtonText = L.Get("winapp.apps.uninstallButton"),
                SecondaryButtonText = L.Get("winapp.apps.openSettings"),
                CloseButtonText = L.Get("app.common.cancel"),
                DefaultButton = ContentDialogButton.Close,
            };
            var result = await dialog.ShowAsync();
            // Only the primary button uninstalls. Secondary opens Windows settings. Cancel or
            // dismissal does nothing.
            if (result == ContentDialogResult.Primary)
            {
                await ViewModel.UninstallAsync(app);
            }
            else if (result == ContentDialogResult.Secondary)
            {
                ViewModel.OpenInstalledAppsSettingsCommand.Execute(null);
            }
        }

        private void OnOpenLeftoverClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { Tag: LeftoverItem leftover })
            {
                // ShowInExplorer is static on the view model and needs no page state.
                AppsViewModel.ShowInExplorer(leftover);
            }
        }

        private void OnGoToReviewClick(object sender, RoutedEventArgs e)
        {
            MainWindow.Instance?.Navigate("results");
        }
    }
}
