/*
 * Connects the link page to a LinkViewModel created with the page and never replaced, so every
 * navigation starts and stops the same instance. Button handlers read a folder path or device name
 * from the clicked element's Tag and pass it to the ViewModel. An identity reset runs only after a
 * confirmation dialog.
 */
using TalbeLio.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace TalbeLio.App.Views;

/// <summary>Link-phone page. Shows the ViewModel's state, starts and
/// stops its lifecycle on navigation and wires up its buttons' events.</summary>
public sealed partial class LinkPage : Page
{
    public LinkViewModel ViewModel { get; } = new();

    public LinkPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // In this async void override, navigation finishes before StartAsync completes.
        await ViewModel.StartAsync();
    }

    protected override async void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Leaving the page does not wait for StopAsync to finish.
        await ViewModel.StopAsync();
    }

    /// <summary>Own folder through FolderPicker (window with its HWND).</summary>
    private async void OnAddFolderClick(object sender, RoutedEventArgs e)
    {
        var picker = new global::Windows.Storage.Pickers.FolderPicker();
        picker.FileTypeFilter.Add("*");
        // Desktop WinUI pickers need an owner window handle; if no window instance exists, the
        // picker is shown without one.
        if (MainWindow.Instance is { } window)
            WinRT.Interop.InitializeWithWindow.Initialize(
                picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
        var folder = await picker.PickSingleFolderAsync();
        // A cancelled picker returns null, and nothing is added.
        if (folder is not null)
            ViewModel.AddFolder(folder.Path);
    }

    /// <summary>Removes the clicked button's folder from the list.</summary>
    private void OnRemoveFolderClick(object sender, RoutedEventArgs e)
    {
        // Only elements whose Tag is a string path are handled; other senders are ignored.
        if (sender is FrameworkElement fe && fe.Tag is string path)
            ViewModel.RemoveFolder(path);
    }

    /// <summary>Forgets a previously linked device.</summary>
    private void OnForgetClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string name)
            ViewModel.Forget(name);
    }

    /// <summary>Asks for confirmation before re-creating the identity.</summary>
    private async void OnResetIdentityClick(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Style = Services.Ui.DialogStyle(),
            Title = Services.L.Get("winapp.link.resetIdentity"),
            Content = new TextBlock
            {
                Text = Services.L.Get("winapp.link.resetIdentityConfirm"),
                TextWrapping = TextWrapping.Wrap
            },
            PrimaryButtonText = Services.L.Get("winapp.link.resetIdentity"),
            CloseButtonText = Services.L.Get("app.common.cancel"),
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = ActualTheme
        };
        // Only the primary button triggers the reset; Cancel or dismissing the dialog does
        // nothing.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            await ViewModel.ResetIdentityAsync();
    }
}
