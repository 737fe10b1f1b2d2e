using System.Net.Sockets;
using TalbeLio.Core.Link;

namespace TalbeLio.Engine.Link;

// The connection half: one accepted socket pairs against the current offer, then runs the exchange.
public sealed partial class LinkResponderHost
{
    /// <summary>Pair one phone, run the duplicate exchange and report it; always frees the connection slot.</summary>
    private async Task HandleAsync(TcpClient client)
    {
        string? peer = null;
        try
        {
            using (client)
            {
                var offer = CurrentOffer;
                // Stopped between the accept and here: there is nothing to pair against.
                if (offer is null) return;
                var ct = _cts.Token;
                SetStatus(new LinkHostStatus(LinkHostState.Pairing));
                using var session = await LinkHandshake.RespondAsync(client.GetStream(), offer, PairingOptions(), ct)
                    .ConfigureAwait(false);
                // The used offer is replaced at once, so the QR on screen is never one already paired.
                bool current;
                lock (_gate) current = ReferenceEquals(_offer, offer) && !_cts.IsCancellationRequested;
                if (current) RotateOffer();

                peer = session.Peer.Name;
                SetStatus(new LinkHostStatus(LinkHostState.Exchanging, peer));
                var inv = await _inventory(ct).ConfigureAwait(false);
                var r = await LinkDedupe.RunAsync(session, inv, "pc", ct).ConfigureAwait(false);
                SetStatus(new LinkHostStatus(LinkHostState.Completed, peer, Summary: new LinkExchangeSummary(
                    peer, Convert.ToHexString(session.Peer.Fingerprint), session.Peer.FirstPairing,
                    inv.Entries.Sum(e => e.LocalIds.Count), r.Stats.Candidates, r.Stats.PartialMatches,
                    r.Stats.VerifiedMatches, r.Matches.Sum(m => m.Size), r.Stats.BytesSent, r.Stats.BytesReceived,
                    _o.Time.GetUtcNow())));
            }
        }
        catch (LinkException e) { SetStatus(new LinkHostStatus(LinkHostState.Failed, peer, e.Code)); }
        // After a stop SetStatus reports nothing; a cancelled inventory build ends the exchange as closed.
        catch (OperationCanceledException) { SetStatus(new LinkHostStatus(LinkHostState.Failed, peer, LinkErrorCodes.Closed)); }
        // A file that vanished or locked before its full hash was read.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { SetStatus(new LinkHostStatus(LinkHostState.Failed, peer, "unreadable")); }
        finally { _slots.Release(); }
    }

    /// <summary>The host's pin store with the rest taken from <see cref="LinkHostOptions.Handshake"/>.</summary>
    private HandshakeOptions PairingOptions() => _o.Handshake is not { } h
        ? new HandshakeOptions { Pins = _pins }
        : new HandshakeOptions
        {
            Pins = _pins, AllowRepin = h.AllowRepin, Ephemeral = h.Ephemeral, Nonce = h.Nonce,
            OnPlaintext = h.OnPlaintext, HandshakeTimeout = h.HandshakeTimeout, IdleTimeout = h.IdleTimeout,
            SupportedVersions = h.SupportedVersions, Rendezvous = h.Rendezvous, WaitTimeout = h.WaitTimeout,
        };
}
