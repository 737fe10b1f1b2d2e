namespace TalbeLio.App.Views
{
    public sealed partial class AppsPage : global::Microsoft.UI.Xaml.Controls.Page, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        public global::TalbeLio.App.ViewModels.AppsViewModel ViewModel { get; } = new();

        public AppsPage()
        {
            this.InitializeComponent();
        }

        private async void OnUninstallClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is not global::Microsoft.UI.Xaml.FrameworkElement { Tag: TalbeLio.App.ViewModels.AppItem app })
            {
                return;
            }

            var panel = new global::Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12 };
            panel.Children.Add(new global::Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = app.App.Source == TalbeLio.Engine.Apps.InstalledAppSource.Msix
                    ? Services.L.Get("winapp.apps.confirmMsix")
                    : Services.L.Format("winapp.apps.confirmBody", ("name", app.Name)),
                TextWrapping = global::Microsoft.UI.Xaml.TextWrapping.Wrap,
            });

            var dialog = new global::Microsoft.UI.Xaml.Controls.ContentDialog
            {
                XamlRoot = XamlRoot,
                Style = Services.Ui.DialogStyle(),
                RequestedTheme = ActualTheme,
                Title = Services.L.Format("winapp.apps.confirmTitle", ("name", app.Name)),
                Content = panel,
                PrimaryButtonText = Services.L.Get("winapp.apps.uninstallButton"),
                SecondaryButtonText = Services.L.Get("winapp.apps.openSettings"),
                CloseButtonText = Services.L.Get("app.common.cancel"),
                DefaultButton = global::Microsoft.UI.Xaml.Controls.ContentDialogButton.Close,
            };
            var result = await dialog.ShowAsync();
            if (result == global::Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            {
                await ViewModel.UninstallAsync(app);
            }
            else if (result == global::Microsoft.UI.Xaml.Controls.ContentDialogResult.Secondary)
            {
                ViewModel.OpenInstalledAppsSettingsCommand.Execute(null);
            }
        }

        private void OnOpenLeftoverClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is global::Microsoft.UI.Xaml.FrameworkElement { Tag: TalbeLio.App.ViewModels.LeftoverItem leftover })
            {
                TalbeLio.App.ViewModels.AppsViewModel.ShowInExplorer(leftover);
            }
        }

        private void OnGoToReviewClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            MainWindow.Instance?.Navigate("results");
        }
    }
}
