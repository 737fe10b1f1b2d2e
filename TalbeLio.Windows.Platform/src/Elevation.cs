/*
 * Launches the elevated helper through a UAC prompt, talks to it over a named pipe, and collects
 * one response per request. RunHelperAsync checks the helper path and builds launch arguments from
 * the current user's SID and this process id. It then starts the helper with the runas verb,
 * connects to the pipe named in those arguments, and confirms that the pipe's server is the
 * process it started before sending anything. After the requests it sends a shutdown op and waits
 * a bounded time for the helper to exit; a declined prompt returns null rather than throwing.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using TalbeLio.Core.Elevation;

namespace TalbeLio.Windows.Platform;

/// <summary>
/// ExitCode is null when the helper had not exited by the end of the bounded wait.
/// </summary>
public sealed record HelperRunResult(IReadOnlyList<HelperResponse> Responses, int? ExitCode);

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class Elevation
{
    public const string HelperFileName = "TalbeLio.ElevatedHelper.exe";

    /// <summary>Find the helper next to the running app.</summary>
    public static string? LocateHelper()
        => HelperLocator.Resolve(Environment.ProcessPath, AppContext.BaseDirectory);

    /// <summary>
    /// The location is resolved again on each read, and the result is true only if a path was
    /// resolved and a file exists there.
    /// </summary>
    public static bool IsHelperAvailable
        => LocateHelper() is { } p && File.Exists(p);

    /// <summary>
    /// An unresolvable location throws FileNotFoundException here instead of producing a null
    /// result.
    /// </summary>
    public static Task<HelperRunResult?> RunHelperAsync(
        IReadOnlyList<HelperRequest> requests, CancellationToken ct = default)
        => RunHelperAsync(LocateHelper()
           ?? throw new FileNotFoundException("Elevated helper location could not be determined.",
               HelperFileName), requests, ct);

    public static bool IsElevated
    {
        get
        {
            using var ident = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(ident).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
    public static async Task<HelperRunResult?> RunHelperAsync(
        string helperExe, IReadOnlyList<HelperRequest> requests, CancellationToken ct = default)
    {
        // A relative path, a different file name (compared case-insensitively) or an absent file
        // is rejected before any UAC prompt appears.
        if (!Path.IsPathFullyQualified(helperExe)
            || !string.Equals(Path.GetFileName(helperExe), HelperFileName, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(helperExe))
            throw new FileNotFoundException("Elevated helper not found next to the app.", helperExe);

        using var user = WindowsIdentity.GetCurrent();
        var userSid = user.User?.Value ?? throw new InvalidOperationException("no user SID");
        var launch = HelperLaunchArguments.Create(userSid, Environment.ProcessId);

        // The runas verb only takes effect with UseShellExecute set, so the helper's standard
        // streams cannot be redirected and the pipe is the only channel.
        var psi = new ProcessStartInfo(helperExe)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        foreach (var a in launch.ToArgs())
        {
            psi.ArgumentList.Add(a);
        }
        Process? p;
        try { p = Process.Start(psi); }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) { return null; } // declined UAC
        if (p is null)
        {
            return null;
        }

        using (p)
        {
            var responses = new List<HelperResponse>();
            try
            {
                using var pipe = new NamedPipeClientStream(".", launch.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                using (var connect = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The connect attempt ends after 30 seconds or on caller cancellation,
                    // whichever comes first, and the resulting OperationCanceledException
                    // propagates after the finally block's wait.
                    connect.CancelAfter(TimeSpan.FromSeconds(30));
                    await pipe.ConnectAsync(connect.Token).ConfigureAwait(false);
                }
                // the connected listener must be ours
                if (!Native.NativeMethods.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var serverPid)
                    || (int)serverPid != p.Id)
                    throw new UnauthorizedAccessException("Pipe server is not the launched helper.");

                var session = new HelperClientSession(pipe, launch.Nonce);
                foreach (var req in requests)
                {
                    // Each request waits for its response before the next is sent, so responses
                    // stay in request order and may be fewer than the requests.
                    var r = await session.SendAsync(req, ct).ConfigureAwait(false);
                    responses.Add(r);
                    if (!r.Ok && r.Seq == 0) break; // transport-level reject
                }
                try { await session.SendAsync(HelperClientSession.Op("shutdown"), ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is IOException or HelperProtocolException) { /* session already aborted */ }
            }
            finally
            {
                // This runs on both success and failure and waits at most 10 seconds; a timeout or
                // caller cancellation is swallowed so the result can still be built.
                using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
                bounded.CancelAfter(TimeSpan.FromSeconds(10));
                try { await p.WaitForExitAsync(bounded.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
            // If the helper is still running, HasExited is false and the exit code is reported as
            // null.
            return new HelperRunResult(responses, p.HasExited ? p.ExitCode : null);
        }
    }
}
