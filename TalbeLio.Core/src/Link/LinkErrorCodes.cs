/*
 * Defines the stable string codes that a LinkException carries in its Code property, plus a set
 * holding all of them for membership checks.
 */
namespace TalbeLio.Core.Link;

/// <summary>Protocol error tokens.</summary>
public static class LinkErrorCodes
{
    public const string BadQr = "bad-qr";
    public const string NonLanAddress = "non-lan-address";
    public const string UnsupportedVersion = "unsupported-version";
    public const string NonCanonical = "non-canonical";
    /// <summary>
    /// DeviceIdentity.Create throws with this code when the device name fails
    /// LinkQr.IsValidDeviceName.
    /// </summary>
    public const string Malformed = "malformed";
    public const string UnexpectedMessage = "unexpected-message";
    public const string FrameTooLarge = "frame-too-large";
    public const string Truncated = "truncated";
    public const string Closed = "closed";
    public const string Timeout = "timeout";
    public const string Replay = "replay";
    public const string Reorder = "reorder";
    public const string DecryptFailed = "decrypt-failed";
    public const string AuthFailed = "auth-failed";
    public const string EphemeralMismatch = "ephemeral-mismatch";
    public const string IdentityMismatch = "identity-mismatch";
    public const string PinMismatch = "pin-mismatch";
    public const string BadSignature = "bad-signature";
    public const string WeakKey = "weak-key";
    public const string OfferConsumed = "offer-consumed";
    public const string BlobTooLarge = "blob-too-large";
    public const string BadBloom = "bad-bloom";
    public const string PeerError = "peer-error";
    public const string PairingClosed = "pairing-closed";
    public const string Expired = "expired";

    /// <summary>
    /// Holds all 25 constants above, compared ordinally, so "Malformed" differs from "malformed"
    /// and is not a member. A newly added constant must also be listed here, or a check against
    /// this set rejects it even though a LinkException can carry it.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        BadQr, NonLanAddress, UnsupportedVersion, NonCanonical, Malformed, UnexpectedMessage,
        FrameTooLarge, Truncated, Closed, Timeout, Replay, Reorder, DecryptFailed, AuthFailed,
        EphemeralMismatch, IdentityMismatch, PinMismatch, BadSignature, WeakKey, OfferConsumed,
        BlobTooLarge, BadBloom, PeerError, PairingClosed, Expired,
    };
}
