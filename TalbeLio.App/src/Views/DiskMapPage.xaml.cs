/*
 * Links the disk map control and DiskMapViewModel in both directions. Map events for selection,
 * opening and going up are pushed into the view model. When the view model's Current or Selected
 * changes, the new values are pushed back into the map. Folder picking, breadcrumb clicks and row
 * clicks are all handed to view model methods.
 */
using System;
using TalbeLio.App.Controls;
using TalbeLio.App.ViewModels;
using TalbeLio.Core.Space;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;

namespace TalbeLio.App.Views;

/// <summary>
/// Disk usage explorer. UI is bound to <see cref="DiskMapViewModel"/>.
/// </summary>
public sealed partial class DiskMapPage : Page
{
    public DiskMapViewModel ViewModel { get; } = new();

    public DiskMapPage()
    {
        InitializeComponent();

        Map.SelectionChanged += OnMapSelectionChanged;
        Map.Opened += OnMapOpened;
        Map.UpRequested += OnMapUpRequested;
        // When Current changes, Node is set before Select so the selection is applied to the node
        // just shown. For a Selected change, the inequality check skips Select when the map
        // already holds that node, such as after OnMapSelectionChanged.
        ViewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DiskMapViewModel.Current))
            {
                Map.Node = ViewModel.Current;
                Map.Select(ViewModel.Selected);
            }
            else if (e.PropertyName == nameof(DiskMapViewModel.Selected) && Map.Selected != ViewModel.Selected)
            {
                Map.Select(ViewModel.Selected);
            }
        };
    }

    private async void OnChooseFolderClick(object sender, RoutedEventArgs e)
    {
        var picker = new FolderPicker();
        // FolderPicker needs at least one file type filter to show.
        picker.FileTypeFilter.Add("*");

        var window = MainWindow.Instance;
        if (window is not null)
        {
            // In a desktop app the picker must be tied to a window handle. With no main window
            // this step is skipped.
            WinRT.Interop.InitializeWithWindow.Initialize(
                picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
        }

        var folder = await picker.PickSingleFolderAsync();
        // A cancelled picker returns null, which leaves the current folder unchanged.
        if (folder is not null)
        {
            ViewModel.UseFolder(folder.Path);
        }
    }

    private void OnMapSelectionChanged(object? sender, SpaceNode? e)
    {
        ViewModel.Selected = e;
    }

    private void OnMapOpened(object? sender, SpaceNode? e)
    {
        ViewModel.Open(e);
        // Focus returns to the map after opening so it keeps keyboard input.
        Map.Focus(FocusState.Programmatic);
    }

    private void OnMapUpRequested(object? sender, EventArgs e)
    {
        // Where UpCommand cannot run, nothing navigates, but focus is still restored below.
        if (ViewModel.UpCommand.CanExecute(null))
        {
            ViewModel.UpCommand.Execute(null);
        }

        Map.Focus(FocusState.Programmatic);
    }

    private void OnCrumbClicked(BreadcrumbBar sender, BreadcrumbBarItemClickedEventArgs args)
    {
        if (args.Item is Crumb crumb)
        {
            ViewModel.GoTo(crumb);
        }
    }

    private void OnFolderRowClick(object sender, RoutedEventArgs e)
    {
        // Only elements whose Tag holds a SpaceRow respond. Other senders are ignored.
        if (sender is FrameworkElement { Tag: SpaceRow row })
        {
            ViewModel.Reveal(row);
        }
    }

    private void OnFileRowClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: SpaceRow row })
        {
            DiskMapViewModel.ShowInExplorer(row);
        }
    }

    private void OnGoToReviewClick(object sender, RoutedEventArgs e)
    {
        // If no main window exists, nothing happens.
        MainWindow.Instance?.Navigate("results");
    }
}
