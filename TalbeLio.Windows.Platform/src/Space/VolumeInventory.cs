using System.Runtime.Versioning;
using TalbeLio.Core.Elevation;

namespace TalbeLio.Windows.Platform.Space;

/// <summary>Which drive letters name a local fixed NTFS volume (the only kind a full volume scan reads).</summary>
[SupportedOSPlatform("windows")]
public sealed class VolumeInventory : IVolumeInventory
{
    public bool IsLocalFixedNtfs(char driveLetter)
    {
        if (!char.IsAsciiLetter(driveLetter))
        {
            return false;
        }
        try
        {
            var drive = new DriveInfo(driveLetter + @":\");
            return drive.DriveType == DriveType.Fixed && drive.IsReady
                && string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }
}
