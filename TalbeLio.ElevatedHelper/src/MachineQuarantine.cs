using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TalbeLio.ElevatedHelper;

/// <summary>
/// The machine-wide quarantine of the elevated helper, <c>%ProgramData%\TalbeLio\Quarantine</c>: owned by
/// the Administrators group and open only to Administrators and SYSTEM, so no standard user can plant or
/// change a journal that the helper would later roll back.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class MachineQuarantine
{
    public static string Root()
    {
        var dir = new DirectoryInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalbeLio", "Quarantine"));
        var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        if (!dir.Exists)
        {
            var security = new DirectorySecurity();
            security.SetOwner(admins);
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sid in new[] { admins, system })
            {
                security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            }
            dir.Parent!.Create();
            dir.Create(security);
            dir.Refresh();
        }

        // ProgramData lets users create folders: one made before the helper's own is refused.
        var owner = dir.GetAccessControl().GetOwner(typeof(SecurityIdentifier));
        if (dir.Attributes.HasFlag(FileAttributes.ReparsePoint) || (owner != admins && owner != system))
        {
            throw new UnauthorizedAccessException("The machine quarantine folder is not owned by the administrators.");
        }
        return dir.FullName;
    }
}
