/*
 * Sets up a crash log of redacted exception text, then on launch either runs the scheduled scan
 * headless and exits, or starts services, notifications and the main window.
 */
using System;
using System.IO;
using System.Linq;
using TalbeLio.App.Services;
using TalbeLio.Core.Privacy;
using Microsoft.UI.Xaml;

namespace TalbeLio.App;

public partial class App : Application
{
    private Window? _window;

    public App()
    {
        InitializeComponent();
        TestHooks.Attach(this);
        // Each unhandled exception is redacted and appended to crash.log; the directory is created
        // first, and an IOException is ignored so logging never throws from the handler.
        UnhandledException += (_, e) =>
        {
            TestHooks.Diagnostic("xaml-unhandled", e.Exception.ToString());
            try
            {
                Directory.CreateDirectory(AppPaths.DataRoot);
                File.AppendAllText(
                    Path.Combine(AppPaths.DataRoot, "crash.log"),
                    $"{DateTimeOffset.Now:O} {new Redactor(null, null).RedactText(e.Exception.ToString())}{Environment.NewLine}");
            }
            catch (IOException)
            {
            }
        };
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The scheduled scan runs headless: no services, notifications or window are set up here,
        // and the process exits with the scan's result code.
        if (Environment.GetCommandLineArgs().Contains("--scheduled-safe-scan"))
        {
            Environment.Exit(await ScheduleService.RunScheduledAsync());
            return;
        }

        AppServices.Current.Initialize();
        // Actions arriving while running are queued onto the window's dispatcher; with no window
        // yet, they are dropped.
        Notifications.Register(action =>
        {
            if (action == "open-history")
            {
                MainWindow.Instance?.DispatcherQueue.TryEnqueue(() => MainWindow.Instance?.Navigate("history"));
            }
        });

        // The launching notification's action is read first and applied only after the window
        // exists.
        var launchAction = Notifications.LaunchAction();
        _window = new MainWindow();
        _window.Activate();
        if (launchAction == "open-history")
        {
            MainWindow.Instance?.Navigate("history");
        }
    }
}
