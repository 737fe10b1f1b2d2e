/*
 * Pairs a phone with a PC over a byte stream. The PC builds a QR offer that holds a random secret
 * and fingerprints of its ephemeral and identity keys. The phone scans it and runs InitiateAsync,
 * while the PC runs RespondAsync. Both sides swap plaintext hello messages and derive session keys
 * from an X25519 shared secret, the QR secret and a hash of both hello bodies. They then move to a
 * secure channel for mutual signed auth and the final proof or claim step. A LinkException raised
 * on either side is rethrown as the exception returned by the connection's Fail.
 */
using System.Text.Json;
using System.Threading.Channels;

namespace TalbeLio.Core.Link;

public static class LinkHandshake
{
    /// <summary>
    /// The responder checks the version it picks against this list, not against
    /// opts.SupportedVersions.
    /// </summary>
    public static readonly IReadOnlyList<int> SupportedVersions = new[] { 1 };
    public static readonly TimeSpan DefaultHandshakeTimeout = TimeSpan.FromSeconds(10);
    public const int DefaultMaxPairingAttempts = 3;

    /// <summary>
    /// When not passed, the ephemeral key pair is generated and the secret is 16 random bytes. The
    /// secret is copied with ToArray, so later changes to the caller's array do not reach the
    /// payload. The QR holds only fingerprints of the two public keys.
    /// </summary>
    public static PairingOffer CreateOffer(
        DeviceIdentity identity,
        IReadOnlyList<string> addresses,
        byte[]? secret = null,
        RawKeyPair? ephemeral = null,
        int maxAttempts = DefaultMaxPairingAttempts,
        DateTimeOffset? now = null,
        TimeSpan? lifetime = null)
    {
        var e = ephemeral ?? LinkCrypto.X25519KeyPair(null);
        var qr = new QrPayload(
            LinkQr.Version,
            identity.Name,
            addresses.ToList(),
            (secret ?? LinkCrypto.RandomBytes(16)).ToArray(),
            LinkCrypto.Fingerprint(e.PublicKey),
            LinkCrypto.Fingerprint(identity.Keys.PublicKey));
        return new PairingOffer(LinkQr.Encode(qr), qr, e, identity, maxAttempts, now ?? DateTimeOffset.UtcNow) { Lifetime = lifetime };
    }

    /// <summary>Hello payload: `{t, p:"scl", v:[ints], e, r}` — keys always present,
    /// ints as JSON numbers.</summary>
    public static Dictionary<string, object?> HelloMsg(string type, object v, byte[] e, byte[] r)
        => LinkEncoding.Msg(type, ("p", "scl"), ("v", v),
            ("e", LinkEncoding.B64u(e)), ("r", LinkEncoding.B64u(r)));

    /// <summary>
    /// Parsed hello fields: the offered versions, a 32-byte ephemeral public key and a 16-byte
    /// nonce.
    /// </summary>
    private sealed record Hello(IReadOnlyList<int> Versions, byte[] E, byte[] R);

    /// <summary>
    /// An "error" message becomes "unsupported-version" only for that exact code; any other code
    /// becomes "peer-error", with the code, or "unknown", as detail. A "hello" carries an array of
    /// versions, while a "hello-ack" carries one number.
    /// </summary>
    private static Hello ParseHello(LinkMessage m, string type)
    {
        if (m.Type == "error")
        {
            var code = m.StrOrNull("code");
            throw new LinkException(code == "unsupported-version" ? "unsupported-version" : "peer-error", code ?? "unknown");
        }
        if (m.Type != type)
            throw new LinkException("unexpected-message", "expected " + type + ", got " + m.Type);
        m.OnlyKeys("t", "p", "v", "e", "r");
        if (m.StrOrNull("p") != "scl")
            throw new LinkException("malformed", "protocol id");
        List<int> vs;
        if (type == "hello")
        {
            var el = m.Get("v");
            // For example, v:[1,2] gives [1,2]; v:[] or an array of 17 entries throws "versions";
            // v:[0] or v:[1.5] throws "version", because TryGetInt64 rejects fractions.
            if (el is { ValueKind: JsonValueKind.Array } a && a.GetArrayLength() is >= 1 and <= 16)
            {
                vs = new List<int>();
                foreach (var x in a.EnumerateArray())
                {
                    if (x.ValueKind != JsonValueKind.Number || !x.TryGetInt64(out var n) || n is < 1 or > 65535)
                        throw new LinkException("malformed", "version");
                    vs.Add((int)n);
                }
            }
            else throw new LinkException("malformed", "versions");
        }
        else vs = new List<int> { (int)m.Int("v", 1, 65535) };
        return new Hello(vs, LinkEncoding.FromB64u(m.StrOrNull("e"), 32)!, LinkEncoding.FromB64u(m.StrOrNull("r"), 16)!);
    }

    /// <summary>
    /// The signature covers the role character and the transcript hash. It is therefore tied to
    /// this session, and an 'I' signature does not verify as 'R'.
    /// </summary>
    public static Dictionary<string, object?> AuthMsg(DeviceIdentity id, char role, byte[] th)
        => LinkEncoding.Msg("auth",
            ("id", LinkEncoding.B64u(id.Keys.PublicKey)), ("n", id.Name),
            ("sig", LinkEncoding.B64u(LinkCrypto.Ed25519Sign(id.Keys.PrivateKey, LinkCrypto.AuthMessage(role, th)))));

    /// <summary>
    /// The signature is checked against the key carried in the same message. Callers tie that key
    /// to a known identity: the phone through the QR fingerprint, the PC through the pin store.
    /// </summary>
    private static (byte[] id, string name) CheckAuth(LinkMessage m, char role, byte[] th)
    {
        if (m.Type != "auth")
            throw new LinkException("unexpected-message", "expected auth, got " + m.Type);
        m.OnlyKeys("t", "id", "n", "sig");
        var id = LinkEncoding.FromB64u(m.StrOrNull("id"), 32)!;
        var name = LinkQr.CheckName(m.Str("n", LinkQr.MaxDeviceName), "malformed");
        var sig = LinkEncoding.FromB64u(m.StrOrNull("sig"), 64)!;
        if (!LinkCrypto.Ed25519Verify(id, LinkCrypto.AuthMessage(role, th), sig))
            throw new LinkException("bad-signature", $"peer {role} auth");
        return (id, name);
    }

    /// <summary>
    /// Returns true when there is no pin, or when the pin differs and repinning is allowed. It
    /// returns false when the pin matches and throws on a mismatch without allowRepin. With a null
    /// store, p is null and the result is true.
    /// </summary>
    private static bool PinCheck(IPinStore? pins, string name, byte[] fp, bool allowRepin)
    {
        var p = pins?.Get(name);
        if (p != null && !LinkCrypto.CtEqual(p, fp) && !allowRepin)
            throw new LinkException("pin-mismatch", "identity of \"" + name + "\" changed");
        return p == null || !LinkCrypto.CtEqual(p, fp);
    }

    /// <summary>Client side (phone): handshake + auth.</summary>
    public static async Task<LinkSession> InitiateAsync(Stream stream, string qrText, DeviceIdentity identity,
        HandshakeOptions? opts = null, CancellationToken ct = default)
    {
        // The default uses a fresh in-memory pin store, so pins do not outlive this call.
        opts ??= new HandshakeOptions { Pins = new MemoryPinStore() };
        var qr = LinkQr.Decode(qrText);
        var conn = new FramedConnection(stream);
        try
        {
            // Only an ephemeral generated here is wiped later; one supplied through opts is left
            // to the caller.
            var eph = opts.Ephemeral ?? LinkCrypto.X25519KeyPair(null);
            var helloBody = LinkEncoding.Encode(HelloMsg("hello", opts.SupportedVersions.ToList(), eph.PublicKey,
                opts.Nonce ?? LinkCrypto.RandomBytes(16)));
            await conn.SendBodyAsync(helloBody, ct).ConfigureAwait(false);

            var resp = await conn.RecvBodyAsync(opts.HandshakeTimeout, FramedConnection.MaxHandshakeBody, ct).ConfigureAwait(false);
            Hello h;
            using (var m = LinkEncoding.Decode(resp)) h = ParseHello(m, "hello-ack");
            // A hello-ack carries exactly one version, the one the responder chose, and it is
            // still checked against our own list.
            var version = h.Versions[0];
            if (!opts.SupportedVersions.Contains(version))
                throw new LinkException("unsupported-version", $"peer chose {version}");
            // The QR carries only a fingerprint of the PC's ephemeral key, so this ties the
            // hello-ack to the scanned code.
            if (!LinkCrypto.CtEqual(LinkCrypto.Fingerprint(h.E), qr.E))
                throw new LinkException("ephemeral-mismatch", "PC key does not match the QR code");

            // Both sides hash the exact hello bytes in the same order, request then reply, or
            // their keys differ.
            var th = LinkCrypto.TranscriptHash(helloBody, resp);
            // The QR secret goes into the key derivation, so a peer without it derives different
            // keys.
            var keys = LinkCrypto.DeriveSessionKeys(LinkCrypto.X25519(eph.PrivateKey, h.E), qr.S, th);
            if (opts.Ephemeral == null) eph.Wipe();
            // The initiator sends with KI2R and receives with KR2I; the responder uses the
            // opposite pair.
            var ch = new SecureChannel(conn, keys.KI2R, keys.KR2I, opts.IdleTimeout)
            { OnPlaintext = opts.OnPlaintext };

            await ch.SendAsync(AuthMsg(identity, 'I', th), ct).ConfigureAwait(false);
            byte[] plain;
            string name;
            using (var first = await ch.RecvAsync("auth-failed", ct).ConfigureAwait(false))
                (plain, name) = CheckAuth(first, 'R', th);
            var pcFp = LinkCrypto.Fingerprint(plain);
            // Runs only after the signature has verified, so the fingerprint belongs to a key that
            // proved possession.
            if (!LinkCrypto.CtEqual(pcFp, qr.I))
                throw new LinkException("identity-mismatch", "PC identity does not match the QR code");
            if (name != qr.N)
                throw new LinkException("identity-mismatch", "PC name does not match the QR code");
            // isNew is computed here, but the pin is written only after ok arrives, so a failed
            // exchange leaves the store unchanged.
            var isNew = PinCheck(opts.Pins, name, pcFp, opts.AllowRepin);
            // Only the authenticated PC gets the proof of the scanned QR secret; it answers ok.
            await ch.SendAsync(LinkEncoding.Msg("proof", ("p", LinkEncoding.B64u(qr.S))), ct).ConfigureAwait(false);
            using (var ok = await ch.RecvAsync("auth-failed", ct).ConfigureAwait(false))
            {
                if (ok.Type != "ok") throw new LinkException("unexpected-message", "expected ok, got " + ok.Type);
                ok.OnlyKeys("t");
            }
            opts.Pins?.Set(name, pcFp);
            return new LinkSession("initiator", version, th, keys, ch, new PeerInfo(name, plain, pcFp, isNew));
        }
        catch (LinkException e) { throw conn.Fail(e); }
    }

    /// <summary>Server side (PC): handshake + auth + QR secret. Sequence: hello → hello-ack, auth('I') →
    /// auth('R'), proof {p: QR secret} → ok; the last three travel inside the secure channel.</summary>
    public static async Task<LinkSession> RespondAsync(Stream stream, PairingOffer offer,
        HandshakeOptions? opts = null, CancellationToken ct = default)
    {
        opts ??= new HandshakeOptions { Pins = new MemoryPinStore() };
        var conn = new FramedConnection(stream);
        try
        {
            var helloBody = await conn.RecvBodyAsync(opts.HandshakeTimeout, FramedConnection.MaxHandshakeBody, ct);
            Hello h;
            using (var m = LinkEncoding.Decode(helloBody)) h = ParseHello(m, "hello");
            // Only the first offered version is considered. A client offering [2,1] is refused
            // even though 1 is supported.
            var version = h.Versions[0];
            if (!SupportedVersions.Contains(version))
            {
                // The error goes out in plaintext before throwing, and the initiator's ParseHello
                // maps it to "unsupported-version".
                await conn.SendBodyAsync(LinkEncoding.Encode(
                    LinkEncoding.Msg("error",
                        ("code", "unsupported-version"), ("msg", "version " + version + " not supported"))));
                throw new LinkException("unsupported-version", "version " + version + " not supported");
            }
            // Both the public and private halves prefer opts.Ephemeral, so they always come from
            // the same key pair.
            var ephPub = opts.Ephemeral?.PublicKey ?? offer.Ephemeral.PublicKey;
            var eph = opts.Ephemeral ?? offer.Ephemeral;
            var helloAckBody = LinkEncoding.Encode(HelloMsg("hello-ack", version, ephPub,
                opts.Nonce ?? LinkCrypto.RandomBytes(16)));
            await conn.SendBodyAsync(helloAckBody);
            var th = LinkCrypto.TranscriptHash(helloBody, helloAckBody);
            var keys = LinkCrypto.DeriveSessionKeys(LinkCrypto.X25519(eph.PrivateKey, h.E), offer.Payload.S, th);
            // Neither a fixed ephemeral nor the offer's is wiped here: both keep the QR retryable,
            // and PairingOffer.Revoke wipes the offer's.
            var ch = new SecureChannel(conn, keys.KR2I, keys.KI2R, opts.IdleTimeout)
            { OnPlaintext = opts.OnPlaintext };

            byte[] plain;
            string name;
            // The phone's auth is verified and its pin checked before the PC reveals its own
            // signed auth.
            using (var first = await ch.RecvAsync("auth-failed", ct))
                (plain, name) = CheckAuth(first, 'I', th);
            // No pin is also the first-use case, where isNew is true.
            var fp = LinkCrypto.Fingerprint(plain);
            // The phone is not named in the QR: it is trusted on first use through the pin store.
            var isNew = PinCheck(opts.Pins, name, fp, opts.AllowRepin);
            await ch.SendAsync(AuthMsg(offer.Identity, 'R', th), ct);

            // With a rendezvous, the PC does not read a proof message here. It sends ok once the
            // tracker accepts a claim for this phone's fingerprint.
            if (opts.Rendezvous != null)
            {
                // The accepting side routes-and-waits. When a relay is
                // configured it is the ONLY accept source (local loops too) so
                // a TCP intruder cannot consume the attempt — §4.3 #3.
                var ev = await opts.Rendezvous.Tracker.AcceptClaimAsync(fp, opts.WaitTimeout, ct);
                if (ev == AcceptEvent.TimedOut)
                    throw new LinkException("pairing-closed", "no router claim within timeout");
                // Sweep and Stop close the pairing. Any other abort reason is reported as
                // "auth-failed", with its own text for Attempts.
                if (ev is AcceptEvent.Aborted a && a.Reason is AbortReason.Sweep or AbortReason.Stop)
                    throw new LinkException("pairing-closed", "pairing closed");
                if (ev is AcceptEvent.Aborted o)
                    throw new LinkException("auth-failed",
                        o.Reason == AbortReason.Attempts ? "pairing attempts exhausted" : "too many failed pairing attempts");
                await ch.SendAsync(LinkEncoding.Msg("ok"), ct);
            }
            else
            {
                // Expiry is checked before the attempt counter, so an expired offer spends no
                // attempts.
                if (offer.Expired) throw new LinkException("expired", "QR offer expired");
                // An attempt is counted before the proof is read and checked. Every failed proof
                // therefore uses up one of maxAttempts, which defaults to 3.
                if (!offer.TryAttempt()) throw new LinkException("auth-failed", "too many failed pairing attempts");
                byte[] proof;
                using (var m = await ch.RecvAsync("auth-failed", ct))
                {
                    m.OnlyKeys("t", "p");
                    // A null length accepts a proof of any size, and a missing or undecodable
                    // value throws "no proof".
                    proof = LinkEncoding.FromB64u(m.StrOrNull("p"), null)
                        ?? throw new LinkException("auth-failed", "no proof");
                }
                // An empty proof is rejected on its own before the comparison.
                if (proof.Length == 0 || !LinkCrypto.CtEqual(proof, offer.Payload.S))
                    throw new LinkException("auth-failed", "bad pairing proof");
                await ch.SendAsync(LinkEncoding.Msg("ok"), ct);
            }
            // The pin is written only after ok has been sent.
            opts.Pins?.Set(name, fp);
            return new LinkSession("responder", version, th, keys, ch, new PeerInfo(name, plain, fp, isNew));
        }
        catch (LinkException e) { throw conn.Fail(e); }
    }
}

/// <summary>
/// CreateOffer fills these in order: the QR format version, the PC name, the addresses, the secret,
/// the ephemeral key fingerprint and the identity key fingerprint.
/// </summary>
public sealed record QrPayload(int V, string N, IReadOnlyList<string> A, byte[] S, byte[] E, byte[] I);
