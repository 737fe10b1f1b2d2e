using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace TalbeLio.App.Services;

/// <summary>
/// Test/diagnostic hooks keyed to a sandbox root. With a sandbox root, all state moves under it:
/// data, diagnostics log, event log and report exports; binding/resource failures, unhandled
/// exceptions and unobserved tasks are logged. This build sets no sandbox root, so the hooks are inert.
/// </summary>
public static class TestHooks
{
    public const string SandboxVariable = "TALBELIO_E2E_SANDBOX";
    public const string SandboxMarker = ".talbelio-e2e-sandbox";
    public const string DiagnosticsFileName = "e2e-diagnostics.log";
    public const string EventsFileName = "e2e-events.log";

    /// <summary>
    /// Always null here, so every override below is null and every hook returns early.
    /// </summary>
    public static string? SandboxRoot => null;
    public static bool IsSandboxed => SandboxRoot is not null;

    /// <summary>Expansion tokens, sandbox-remapped for the calling (app) process via the shared engine taxonomy.</summary>
    public static IReadOnlyDictionary<string, string> Tokens()
    {
        var tokens = Engine.HostEnvironment.WindowsTokens();
        return SandboxRoot is { } root
            ? Engine.HostEnvironment.Sandbox(root, tokens.Keys)
            : tokens;
    }

    /// <summary>
    /// Data under the sandbox mirrors the LocalApplicationData layout, i.e.
    /// root\_appdata\TalbeLio.
    /// </summary>
    public static string? DataRootOverride => SandboxRoot is { } root ? Path.Combine(root, "_appdata", "TalbeLio") : null;

    public static void Diagnostic(string kind, string message)
    {
        if (DataRootOverride is not { } dir) return;
        try
        {
            Directory.CreateDirectory(dir);
            // Line endings inside the message become " | " so each entry stays on one line and the
            // log can be read line by line.
            File.AppendAllText(Path.Combine(dir, DiagnosticsFileName),
                $"{DateTimeOffset.Now:O} [{kind}] {message.ReplaceLineEndings(" | ")}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Scan/move outcome event log (sandbox-only, never exported): one line per event.
    /// </summary>
    public static void Event(string kind, string message)
    {
        if (DataRootOverride is not { } dir) return;
        try
        {
            Directory.CreateDirectory(dir);
            // Same single-line format as the diagnostics log, in a separate file.
            File.AppendAllText(Path.Combine(dir, EventsFileName),
                $"{DateTimeOffset.Now:O} [{kind}] {message.ReplaceLineEndings(" | ")}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The report export location under the sandbox data root; ReportSaver writes there without
    /// showing a picker.
    /// </summary>
    public static string? ExportDirectoryOverride => DataRootOverride is { } root ? Path.Combine(root, "exports") : null;

    public static void Attach(Application app)
    {
        if (!IsSandboxed) return;
        // Binding tracing must be on for BindingFailed to be raised.
        app.DebugSettings.IsBindingTracingEnabled = true;
        app.DebugSettings.BindingFailed += (_, e) => Diagnostic("binding", e.Message);
        app.DebugSettings.XamlResourceReferenceFailed += (_, e) => Diagnostic("resource", e.Message);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Diagnostic("unhandled", e.ExceptionObject?.ToString() ?? "?");
        // The exception is logged but not marked observed.
        TaskScheduler.UnobservedTaskException += (_, e) => { Diagnostic("unobserved-task", e.Exception.ToString()); };
    }
}

/// <summary>
/// Looks up the built-in DefaultContentDialogStyle theme resource; null when it is missing.
/// </summary>
public static class Ui
{
    public static Style? DialogStyle()
    {
        return Application.Current.Resources.TryGetValue("DefaultContentDialogStyle", out var v) ? v as Style : null;
    }
}
