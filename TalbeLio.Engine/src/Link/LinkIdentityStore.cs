using TalbeLio.Core.Link;
using TalbeLio.Engine.Security;

namespace TalbeLio.Engine.Link;

/// <summary>This PC's Link identity: an Ed25519 seed kept as a local secret in its directory, named
/// after the machine.</summary>
public sealed class LinkIdentityStore
{
    /// <summary>
    /// Binds the seed file to its purpose; changing it makes the stored seed unreadable.
    /// </summary>
    private static readonly byte[] SeedEntropy = "SafeCleanup link identity seed v1"u8.ToArray();
    private readonly string _seedPath;

    public LinkIdentityStore(string dir) { _seedPath = Path.Combine(dir, "identity-seed.bin"); }

    /// <summary>The identity, its seed created on first use; a seed of the wrong length is <see cref="InvalidDataException"/>.</summary>
    public DeviceIdentity LoadOrCreate()
    {
        var seed = LocalSecretFile.LoadOrCreate(_seedPath, 32, SeedEntropy);
        if (seed.Length != 32) throw new InvalidDataException("link identity seed has the wrong length");
        return DeviceIdentity.Create(Environment.MachineName, seed);
    }

    /// <summary>Drops the seed where there is one; the next <see cref="LoadOrCreate"/> makes a new identity.</summary>
    public void Reset()
    {
        if (File.Exists(_seedPath)) File.Delete(_seedPath);
    }
}
