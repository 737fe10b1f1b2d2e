using System.Text.Json;
using TalbeLio.Core.Link;
using TalbeLio.Engine.Security;

namespace TalbeLio.Engine.Link;

/// <summary>A phone this PC has paired with, as the Link page lists it.</summary>
public sealed record LinkPairedDevice(string Name, string ShortFingerprint, DateTimeOffset LastUsedAt);

/// <summary>Pinned phone fingerprints (Trust On First Use), kept in pins.json in its directory.</summary>
public sealed class LinkPinStore : IPinStore
{
    private sealed record Pin(string Name, string Fingerprint, DateTimeOffset LastUsedAt);

    private readonly object _gate = new();
    private readonly string _dir;
    private readonly string _path;

    public LinkPinStore(string dir) { _dir = dir; _path = Path.Combine(dir, "pins.json"); }

    /// <summary>Raised after a pin is set or forgotten, on the caller's thread.</summary>
    public event EventHandler? Changed;

    public IEnumerable<LinkPairedDevice> Devices
    {
        // Shown like the PC's own fingerprint: the first 8 hex digits as "ABCD-1234".
        get { lock (_gate) return Load().Select(p => new LinkPairedDevice(p.Name, p.Fingerprint[..4] + "-" + p.Fingerprint[4..8], p.LastUsedAt)).ToList(); }
    }

    public byte[]? Get(string peerName)
    {
        lock (_gate) return Load().Find(p => p.Name == peerName) is { } pin ? Convert.FromHexString(pin.Fingerprint) : null;
    }

    /// <summary>Pins (or re-pins) a peer and marks it used now.</summary>
    public void Set(string peerName, byte[] fingerprint) => Update(peerName, new Pin(peerName, Convert.ToHexString(fingerprint), DateTimeOffset.UtcNow));

    /// <summary>Forgets a peer; its next pairing is a first pairing again.</summary>
    public void Forget(string name) => Update(name, null);

    private void Update(string name, Pin? pin)
    {
        lock (_gate)
        {
            var all = Load();
            all.RemoveAll(p => p.Name == name);
            if (pin is not null) all.Add(pin);
            LocalSecretFile.CreatePrivateDirectory(_dir);
            // A side file moved over the pins, so a failed write leaves the previous pins in place.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(all));
            File.Move(tmp, _path, overwrite: true);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A missing or unreadable-as-JSON file holds no pins.</summary>
    private List<Pin> Load()
    {
        if (!File.Exists(_path)) return new List<Pin>();
        try { return JsonSerializer.Deserialize<List<Pin>>(File.ReadAllText(_path)) ?? new List<Pin>(); }
        catch (JsonException) { return new List<Pin>(); }
    }
}
