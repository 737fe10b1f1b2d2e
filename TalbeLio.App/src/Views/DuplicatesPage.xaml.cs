/*
 * Lets the user pick a folder, which is stored in the view model's Folder, and reveals a clicked
 * file in Explorer. Each reveal button carries its file path in Tag.
 */
using System;
using System.IO;
using TalbeLio.App.ViewModels;
using TalbeLio.Windows.Platform.Shell;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using Windows.Storage.Pickers;

namespace TalbeLio.App.Views;

public sealed partial class DuplicatesPage : Page
{
    public DuplicatesPage()
    {
        InitializeComponent();
    }

    public DuplicatesViewModel ViewModel { get; } = new();

    private async void OnChooseFolderClick(object sender, RoutedEventArgs e)
    {
        FolderPicker picker = new();
        picker.FileTypeFilter.Add("*");
        if (MainWindow.Instance is not null)
        {
            // Desktop apps must bind the picker to a window handle before showing it.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(MainWindow.Instance));
        }

        if (await picker.PickSingleFolderAsync() is { } folder)
        {
            ViewModel.Folder = folder.Path;
        }
    }

    private void OnShowInFolderClick(object sender, RoutedEventArgs e)
    {
        // If there is no string Tag, or the file no longer exists, the click does nothing.
        if (sender is not FrameworkElement { Tag: string path } ||
            !File.Exists(path))
        {
            return;
        }

        ShellActions.ShowInExplorer(path);
    }
}
