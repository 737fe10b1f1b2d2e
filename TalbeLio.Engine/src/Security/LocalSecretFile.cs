using System.Security.Cryptography;

namespace TalbeLio.Engine.Security;

/// <summary>
/// A small per-device secret kept in a file. On Windows the file holds the secret under user-scoped
/// data protection (bound to <c>entropy</c>); elsewhere the file itself is readable by its owner only.
/// </summary>
public static class LocalSecretFile
{
    /// <summary>Reads the secret at <paramref name="path"/>, creating a random one of <paramref name="length"/> bytes first if absent.</summary>
    public static byte[] LoadOrCreate(string path, int length, byte[] entropy)
    {
        if (File.Exists(path))
        {
            return Read(path, entropy);
        }

        CreatePrivateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var secret = RandomNumberGenerator.GetBytes(length);
        var stored = OperatingSystem.IsWindows()
            ? ProtectedData.Protect(secret, entropy, DataProtectionScope.CurrentUser)
            : secret;
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        try
        {
            using var stream = new FileStream(path, options);
            stream.Write(stored);
            stream.Flush(flushToDisk: true);
        }
        catch (IOException) when (File.Exists(path))
        {
            // Another caller created it first: theirs is the secret.
            return Read(path, entropy);
        }

        return secret;
    }

    /// <summary>Creates <paramref name="dir"/> (and missing parents); off Windows a new directory is owner-only.</summary>
    public static void CreatePrivateDirectory(string dir)
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(dir);
        }
        else
        {
            Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    private static byte[] Read(string path, byte[] entropy)
    {
        var stored = File.ReadAllBytes(path);
        return OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(stored, entropy, DataProtectionScope.CurrentUser)
            : stored;
    }
}
