/*
 * Wires the settings view model's theme and language events to window-wide refreshes, and opens
 * the quarantine folder in Explorer, creating it first if needed.
 */
using System;
using System.IO;
using TalbeLio.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Diagnostics;

namespace TalbeLio.App.Views;

public sealed partial class SettingsPage : Page
{
    public SettingsViewModel ViewModel { get; } = new();
    public SettingsPage()
    {
        InitializeComponent();
        ViewModel.ThemeChanged += (_, _) => MainWindow.Instance?.ApplyTheme();
        // The language reload is queued on the UI dispatcher so it runs after this event handler
        // returns, not in the middle of it.
        ViewModel.LanguageChanged += (_, _) => DispatcherQueue.TryEnqueue(() => MainWindow.Instance?.ReloadForLanguage());
    }

    private void OnOpenQuarantineClick(object sender, RoutedEventArgs e)
    {
        var path = ViewModel.QuarantineRoot;
        try
        {
            // Does nothing if the folder already exists; otherwise Explorer would get a missing
            // path.
            Directory.CreateDirectory(path);
            var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
            // ArgumentList passes the path as one argument, so spaces in it are not split.
            psi.ArgumentList.Add(path);
            // Only the process handle is released; Explorer keeps running, and Start may return
            // null.
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { }
    }

    // "Privacy" link -> go to the About page.
    private void OnPrivacyClick(object sender, RoutedEventArgs e) => MainWindow.Instance?.Navigate("about");
}
