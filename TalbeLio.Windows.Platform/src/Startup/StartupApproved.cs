using System.Buffers.Binary;
using System.Text.Json;

namespace TalbeLio.Windows.Platform.Startup;

/// <summary>
/// The <c>Explorer\StartupApproved</c> values through which Windows (Task Manager, Settings)
/// switches a startup entry off without removing it, and the record of changes that failed.
/// </summary>
public static class StartupApproved
{
    public const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

    /// <summary>
    /// A missing value means enabled; otherwise the first byte decides: even (02, 06) is
    /// enabled, odd (03) disabled.
    /// </summary>
    public static bool IsEnabled(byte[]? value) => value is not { Length: > 0 } || (value[0] & 1) == 0;

    /// <summary>The 12-byte value Windows writes: 02 for enabled, 03 and the time of the change for disabled.</summary>
    public static byte[] Value(bool enabled, DateTimeOffset when)
    {
        var value = new byte[12];
        value[0] = enabled ? (byte)2 : (byte)3;
        if (!enabled)
        {
            BinaryPrimitives.WriteInt64LittleEndian(value.AsSpan(4), when.ToFileTime());
        }
        return value;
    }

    /// <summary>
    /// Appends one line for a startup change that was attempted (and failed) to
    /// <c>%LOCALAPPDATA%\TalbeLio\startup-audit.log</c>. Best effort: it is called from an error
    /// path, so it never throws for the log itself.
    /// </summary>
    public static void Audit(string action, StartupEntry entry, bool enabled)
    {
        var line = JsonSerializer.Serialize(new
        {
            at = DateTimeOffset.UtcNow,
            action,
            source = entry.Source.ToString(),
            name = entry.Name,
            task = entry.Subtitle,
            enabled,
        });
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalbeLio");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "startup-audit.log"), line + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nowhere to record it; the caller already shows the failure.
        }
    }
}
