/*
 * Wraps SRSetRestorePointW to open and close a System Restore change interval. Begin checks
 * elevation first, then requests a begin-system-change point and maps the native result to a
 * RestorePointOutcome carrying the status code and a short explanation. End closes the interval
 * with the sequence number that Begin returned, marking it as cancelled when asked.
 */
using TalbeLio.Windows.Platform.Native;

namespace TalbeLio.Windows.Platform;

public enum RestorePointOutcome { Created, Throttled, Disabled, NotElevated, Failed }

public sealed record RestorePointResult(RestorePointOutcome Outcome, long SequenceNumber, uint Status, string Explanation);

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class RestorePoint
{
    private const uint ERROR_SERVICE_DISABLED = 1058;
    private const int MODIFY_SETTINGS = 12;

    public static RestorePointResult Begin(string description)
    {
        // Without elevation the native call is never made, and the sequence number and status are
        // both zero.
        if (!Elevation.IsElevated)
        {
            return new RestorePointResult(RestorePointOutcome.NotElevated, 0, 0, "administrator permission required");
        }

        var info = new NativeMethods.RESTOREPOINTINFOW
        {
            dwEventType = NativeMethods.BEGIN_SYSTEM_CHANGE,
            dwRestorePtType = MODIFY_SETTINGS,
            llSequenceNumber = 0,
            szDescription = description.Length > 255 ? description[..255] : description,
        };
        try
        {
            // A successful call that returns sequence number zero is reported as Throttled rather
            // than Created.
            if (NativeMethods.SRSetRestorePointW(ref info, out var st))
            {
                return st.llSequenceNumber == 0
                    ? new RestorePointResult(RestorePointOutcome.Throttled, 0, st.nStatus, "Windows skipped creation (frequency limit)")
                    : new RestorePointResult(RestorePointOutcome.Created, st.llSequenceNumber, st.nStatus, "created");
            }
            return st.nStatus == ERROR_SERVICE_DISABLED
                ? new RestorePointResult(RestorePointOutcome.Disabled, 0, st.nStatus, "System Restore is turned off")
                : new RestorePointResult(RestorePointOutcome.Failed, 0, st.nStatus, $"SRSetRestorePoint status {st.nStatus}");
        }
        catch (DllNotFoundException)
        {
            // A missing native library is reported the same way as System Restore being switched
            // off.
            return new RestorePointResult(RestorePointOutcome.Disabled, 0, 0, "System Restore is not available on this edition");
        }
    }

    /// <summary>
    /// The sequence number is expected to come from a Created result of Begin, and the native
    /// outcome is discarded, so End reports nothing back.
    /// </summary>
    public static void End(long sequenceNumber, bool cancelled)
    {
        var info = new NativeMethods.RESTOREPOINTINFOW
        {
            dwEventType = NativeMethods.END_SYSTEM_CHANGE,
            dwRestorePtType = cancelled ? NativeMethods.CANCELLED_OPERATION : MODIFY_SETTINGS,
            llSequenceNumber = sequenceNumber,
            szDescription = string.Empty,
        };
        NativeMethods.SRSetRestorePointW(ref info, out _);
    }
}
