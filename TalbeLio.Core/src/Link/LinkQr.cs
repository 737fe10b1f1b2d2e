using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalbeLio.Core.Json;

namespace TalbeLio.Core.Link;

public static partial class LinkQr
{
    public const string Prefix = "SCL1:";
    public const int Version = 1;
    public const int MaxDeviceName = 64;
    public const int MaxAddresses = 8;
    public const int DefaultPort = 47610;

    /// <summary>
    /// Group 1 is a bracketed IPv6 host, group 2 a dotted IPv4 host, and group 3 the port, up to 5
    /// digits.
    /// </summary>
    [GeneratedRegex(@"^(?:\[([0-9A-Fa-f:.]+)\]|(\d{1,3}(?:\.\d{1,3}){3})):(\d{1,5})$",
        RegexOptions.CultureInvariant)]
    private static partial Regex AddressRe();

    [GeneratedRegex(@"^(?:(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]\d|\d)\.){3}(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]\d|\d)$",
        RegexOptions.CultureInvariant)]
    private static partial Regex Ipv4Re();

    /// <summary>4 for a strictly canonical dotted-quad, 6 for a canonical colon literal, 0
    /// otherwise.</summary>
    public static int IpFamily(string host)
    {
        if (Ipv4Re().IsMatch(host)) return 4;
        // Reject host strings IPAddress.TryParse would normalize anyway (zone ids), so
        // acceptance cannot degrade to "whatever the stack's normalization happens to produce".
        if (host.Contains(':') && !host.Contains('%')
            && IPAddress.TryParse(host, out var ip)
            && ip.AddressFamily == AddressFamily.InterNetworkV6) return 6;
        return 0;
    }

    public static bool IsLanAddress(string host)
    {
        int f = IpFamily(host);
        if (f == 4)
        {
            // Safe to parse here because Ipv4Re has already guaranteed four decimal octets between
            // 0 and 255.
            var o = host.Split('.').Select(x => int.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            // 10/8, loopback 127/8, 172.16/12, 192.168/16 and link-local 169.254/16.
            return o[0] == 10 || o[0] == 127
                || (o[0] == 172 && o[1] >= 16 && o[1] <= 31)
                || (o[0] == 192 && o[1] == 168)
                || (o[0] == 169 && o[1] == 254);
        }
        if (f == 6)
        {
            byte[] b = IPAddress.Parse(host).GetAddressBytes();
            // Loopback is accepted alongside fc00::/7 and fe80::/10.
            if (IPAddress.Parse(host).Equals(IPAddress.IPv6Loopback)) return true;
            // fc00::/7 is unique-local: the top 7 bits are 1111110. fe80::/10 is link-local.
            return ((b[0] & 0xfe) == 0xfc) || (b[0] == 0xfe && (b[1] & 0xc0) == 0x80);
        }
        return false;
    }

    /// <summary>An IPv4-mapped IPv6 socket (::ffff:a.b.c.d, which any dual-mode peer remote
    /// endpoint can be) is unwrapped once, at the capture point, so every capture path —
    /// inbound accept, desk-address derivation, session construction — agrees with the canonical
    /// IPv4 string hosts parse to; the same input cannot yield two LAN verdicts or two desk-link
    /// fingerprints.</summary>
    public static bool IsLanAddress(IPAddress a)
    {
        if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
        // Rebuilding from the address bytes drops any scope id, which IpFamily would otherwise
        // reject because of the '%'.
        return IsLanAddress(a.AddressFamily == AddressFamily.InterNetworkV6
            ? new IPAddress(a.GetAddressBytes()).ToString() : a.ToString());
    }

    /// <summary>Canonical "ip:port" (brackets for IPv6, zone id stripped).</summary>
    public static string FormatAddress(IPAddress a, int port)
    {
        // IPAddress.ToString() keeps any scope id ("fe80::1%15"); strip the zone so the QR
        // payload stays a LAN literal.
        string s = new IPAddress(a.GetAddressBytes()).ToString();
        return a.AddressFamily == AddressFamily.InterNetworkV6
            ? "[" + s + "]:" + port.ToString(CultureInfo.InvariantCulture)
            : s + ":" + port.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Rust qr.rs parse_address code, messages included, byte for byte.</summary>
    public static (string Host, int Port) ParseAddress(string s)
    {
        var m = AddressRe().Match(s);
        if (!m.Success) throw new LinkException("bad-qr", "bad address " + s);
        string host = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
        string portText = m.Groups[3].Value;
        // Cannot overflow: the regex limits the port to 5 digits.
        int port = int.Parse(portText, CultureInfo.InvariantCulture);
        int fam = IpFamily(host);
        if (fam == 0 || port < 1 || port > 65535
            || port.ToString(CultureInfo.InvariantCulture) != portText)
            throw new LinkException("bad-qr", "bad address " + s);
        // An IPv4 literal inside brackets parses as family 4 and is rejected here.
        if (m.Groups[1].Success && fam != 6)
            throw new LinkException("bad-qr", "bracketed address must be IPv6");
        if (!IsLanAddress(host)) throw new LinkException("non-lan-address", host);
        return (host, port);
    }

    /// <summary>Rust device_names.rs sanitize_device_name, for codes the QR module owns
    /// (qr.rs check_name: "addr" for transfer.hello, "bad-qr" for pair.confirm).</summary>
    internal static string CheckName(string? n, string code = "bad-qr")
    {
        if (!IsValidDeviceName(n)) throw new LinkException(code, "bad device name");
        return n!;
    }

    public static bool IsValidDeviceName(string? name)
    {
        if (name is null || name.Length == 0 || name.Length > MaxDeviceName) return false;
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            // Rejects C0 controls and DEL; C1 controls and other categories are not checked here.
            if (c < 0x20 || c == 0x7f) return false;
            // GetUnicodeCategory(string, int) reads a whole surrogate pair, so astral format
            // characters are also caught.
            if (char.GetUnicodeCategory(name, i) == UnicodeCategory.Format) return false;
            // Skips the low half of a pair already classified; a lone surrogate is looked at on
            // its own.
            if (char.IsHighSurrogate(c) && i + 1 < name.Length && char.IsLowSurrogate(name[i + 1])) i++;
        }
        return true;
    }

    /// <summary>qr.rs QrPayload struct-declaration order.</summary>
    public static Dictionary<string, object?> ToJson(QrPayload p) => new(StringComparer.Ordinal)
    {
        ["v"] = p.V,
        ["n"] = p.N,
        ["a"] = p.A.ToList(),
        ["s"] = LinkEncoding.B64u(p.S),
        ["e"] = LinkEncoding.B64u(p.E),
        ["i"] = LinkEncoding.B64u(p.I),
    };

    /// <summary>Validates everything before producing the string (Rust encode).</summary>
    public static string Encode(QrPayload p)
    {
        CheckName(p.N, "bad-qr");
        // From one to eight addresses, each of which must parse as a LAN address.
        if (p.A.Count < 1 || p.A.Count > MaxAddresses) throw new LinkException("bad-qr", "address count");
        foreach (var a in p.A) ParseAddress(a);
        if (p.S.Length != 16 || p.E.Length != 16 || p.I.Length != 16)
            throw new LinkException("bad-qr", "key lengths");
        // "SCL1:" followed by base64url of the encoded JSON.
        return Prefix + LinkEncoding.B64u(LinkEncoding.Encode(ToJson(p)));
    }

    /// <summary>Rust qr.rs decode: prefix, base64url, canonicality, exact member set, member
    /// types, version, name, address count, each address, and each key's decoded length.</summary>
    public static QrPayload Decode(string text)
    {
        // Length is capped at 2048 characters before any decoding is done.
        if (text is null || !text.StartsWith(Prefix, StringComparison.Ordinal) || text.Length > 2048)
            throw new LinkException("bad-qr", "prefix");
        byte[] bytes;
        try { bytes = LinkEncoding.FromB64u(text[Prefix.Length..]); }
        catch (LinkException) { throw new LinkException("bad-qr", "base64url"); }
        string json = Encoding.UTF8.GetString(bytes);
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException) { throw new LinkException("bad-qr", "json"); }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new LinkException("bad-qr", "not an object");
            // Whole-payload canonical comparison before any field decoding.
            string canonical;
            try { canonical = CanonicalJson.Canonicalize(root); }
            catch (CanonicalJsonException) { throw new LinkException("bad-qr", "non-canonical"); }
            // The raw bytes must equal the canonical form exactly, so reordered keys, extra
            // whitespace or different escapes are all rejected.
            if (!bytes.SequenceEqual(Encoding.UTF8.GetBytes(canonical)))
                throw new LinkException("bad-qr", "non-canonical");
            var keys = root.EnumerateObject().Select(p => p.Name).OrderBy(k => k, StringComparer.Ordinal).ToArray();
            // The sorted member names must be exactly this set, so a missing, extra or duplicate
            // member fails.
            if (string.Join(",", keys) != "a,e,i,n,s,v") throw new LinkException("bad-qr", "fields");
            var vEl = root.GetProperty("v");
            // A version other than 1, or a non-integer version, gets its own error code distinct
            // from bad-qr.
            if (vEl.ValueKind != JsonValueKind.Number || !vEl.TryGetInt64(out long v) || v != Version)
                throw new LinkException("unsupported-version", "qr version");
            var nEl = root.GetProperty("n");
            // A non-string name becomes null, which CheckName rejects.
            string n = CheckName(nEl.ValueKind == JsonValueKind.String ? nEl.GetString()! : null);
            var aEl = root.GetProperty("a");
            if (aEl.ValueKind != JsonValueKind.Array || aEl.GetArrayLength() < 1 || aEl.GetArrayLength() > MaxAddresses
                || aEl.EnumerateArray().Any(x => x.ValueKind != JsonValueKind.String))
                throw new LinkException("bad-qr", "addresses");
            var addrs = aEl.EnumerateArray().Select(x => x.GetString()!).ToList();
            byte[] Bin(string k)
            {
                var el = root.GetProperty(k);
                // A non-string value is passed as null; any decode failure or a length other than
                // 16 is reported under this field's name.
                try { return LinkEncoding.FromB64u(el.ValueKind == JsonValueKind.String ? el.GetString() : null, 16); }
                catch (LinkException) { throw new LinkException("bad-qr", "field " + k); }
            }
            foreach (var a in addrs) ParseAddress(a);
            // The three keys are decoded in this fixed order, after every address has been
            // checked.
            return new QrPayload(Version, n, addrs, Bin("s"), Bin("e"), Bin("i"));
        }
    }
}

/// <summary>QR text → module grid or PNG.</summary>
public static class LinkQrImage
{
    /// <summary>true = dark module.</summary>
    public static bool[][] Modules(string text)
    {
        using var gen = new QRCoder.QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
        // The module matrix includes QRCoder's quiet zone.
        return data.ModuleMatrix.Select(row => row.Cast<bool>().ToArray()).ToArray();
    }

    /// <summary>A PNG the shell can both show and save unchanged.</summary>
    public static byte[] Png(string text, int pixelsPerModule = 8)
    {
        using var gen = new QRCoder.QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
        // Opaque black on opaque white; the final argument keeps the quiet zone.
        return new QRCoder.PngByteQRCode(data).GetGraphic(pixelsPerModule, new byte[] { 0, 0, 0, 255 },
            new byte[] { 255, 255, 255, 255 }, true);
    }
}
