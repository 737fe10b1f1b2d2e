using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using TalbeLio.Core.Elevation;
using TalbeLio.Core.Rules;
using TalbeLio.Core.Transparency;
using TalbeLio.Engine;
using TalbeLio.Windows.Platform.Space;

namespace TalbeLio.ElevatedHelper;

/// <summary>
/// TalbeLio.ElevatedHelper.exe: started by the App with the UAC <c>runas</c> verb and the arguments of
/// <see cref="HelperLaunchArguments.ToArgs"/>, it serves one session on its named pipe and exits with the
/// session's <see cref="HelperExitReason"/> as its exit code.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Program
{
    /// <summary>Exit codes before any session: past the values of <see cref="HelperExitReason"/>.</summary>
    private const int BadArguments = 100, Refused = 101;

    public static async Task<int> Main(string[] args)
    {
        if (!HelperLaunchArguments.TryParse(args, out var launch, out _))
        {
            return BadArguments;
        }

        HelperRequestValidator validator;
        HelperOperations operations;
        try
        {
            // The same bundled, signed and logged pack the App loads, checked against the baked keys.
            var pack = ReleaseTrust.LoadBundled(Path.Combine(AppContext.BaseDirectory, "rules"),
                [ReleaseTrust.RulePackKey], [ReleaseTrust.LogKey]).Loaded;
            var matcher = new RuleMatcher(pack.Pack, "windows", HostEnvironment.WindowsTokens());
            validator = new HelperRequestValidator(pack, matcher, new MachineStartupInventory(), volumes: new VolumeInventory());
            operations = new HelperOperations(matcher, MachineQuarantine.Root(), launch!.ClientSid);
        }
        catch (Exception ex) when (ex is RulePackException or TransparencyException or IOException
                                       or UnauthorizedAccessException or FormatException or System.Text.Json.JsonException)
        {
            return Refused;
        }

        using (operations)
        {
            // One instance, created first (no other process may hold the name), open only to the
            // client's account and the local administrators.
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(launch.ClientSid),
                PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            using var pipe = NamedPipeServerStreamAcl.Create(launch.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 0, 0, security);

            var options = new HelperServerOptions { Nonce = launch.Nonce };
            // A client that never connects does not keep the elevated process alive.
            using (var connect = new CancellationTokenSource(options.IdleTimeout))
            {
                try { await pipe.WaitForConnectionAsync(connect.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return (int)HelperExitReason.IdleTimeout; }
            }
            return (int)await new HelperServer(options, validator, operations).RunAsync(pipe, CancellationToken.None).ConfigureAwait(false);
        }
    }
}
