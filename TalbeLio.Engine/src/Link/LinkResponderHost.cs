using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using TalbeLio.Core.Link;

namespace TalbeLio.Engine.Link;

// The receiving device's half of the local-network path: a TCP listener on every LAN address plus a
// QR that lets another device on this LAN dial in, pair and run an exchange.

/// <summary>What a finished LAN exchange did.</summary>
public sealed record LinkExchangeSummary(
    string PeerName, string PeerFingerprint, bool FirstPairing,
    int InventoryFiles, int Candidates, int PartialMatches, int VerifiedMatches,
    long MatchedBytes, long BytesSent, long BytesReceived, DateTimeOffset FinishedAt);

public sealed record LinkHostStatus(
    LinkHostState State, string? PeerName = null, string? ErrorCode = null, LinkExchangeSummary? Summary = null);

public sealed class LinkHostOptions
{
    public int Port { get; init; } = LinkQr.DefaultPort;
    public TimeSpan OfferLifetime { get; init; } = TimeSpan.FromMinutes(5);
    public int MaxConcurrentConnections { get; init; } = 2;
    public HandshakeOptions? Handshake { get; init; }
    public TimeProvider Time { get; init; } = TimeProvider.System;
}

public sealed partial class LinkResponderHost : IAsyncDisposable
{
    private readonly DeviceIdentity _identity;
    private readonly IPinStore _pins;
    private readonly Func<CancellationToken, Task<LinkInventory>> _inventory;
    private readonly LinkHostOptions _options;
    private readonly List<TcpListener> _listeners = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _slots;
    private readonly object _gate = new();

    private PairingOffer? _offer;
    private ITimer? _expiry;
    private List<string> _addresses = new();

    public LinkHostStatus Status { get; private set; } = new(LinkHostState.Stopped);

    public LinkResponderHost(
        DeviceIdentity identity, IPinStore pins,
        Func<CancellationToken, Task<LinkInventory>> inventory, LinkHostOptions? options = null)
    {
        _identity = identity; _pins = pins; _inventory = inventory;
        _options = options ?? new LinkHostOptions();
        // Initial and maximum count are equal, so every slot starts free and releases beyond the
        // limit throw.
        _slots = new SemaphoreSlim(_options.MaxConcurrentConnections, _options.MaxConcurrentConnections);
    }

    /// <summary>May be raised on a worker thread; marshal before touching UI.</summary>
    public event EventHandler<LinkHostStatus>? StatusChanged;
    /// <summary>New QR text after each rotation.</summary>
    public event EventHandler<string>? OfferChanged;

    public string? QrText { get { lock (_gate) return _offer?.Qr; } }

    public IReadOnlyList<IPEndPoint> Endpoints =>
        _listeners.Select(l => (IPEndPoint)l.LocalEndpoint).ToList();

    // ---- addresses -----------------------------------------------------------

    /// <summary>LAN addresses to advertise, best-first: IPv4 → IPv6 → IPv4 link-local as a last resort.
    /// Never loopback, tunnels, or down interfaces. Capped so an aggressive VPN can't bloat the QR.</summary>
    public static IReadOnlyList<IPAddress> LanAddresses()
    {
        int Rank(IPAddress a)
        {
            var b = a.GetAddressBytes();
            if (a.AddressFamily == AddressFamily.InterNetwork)
                return b[0] == 169 ? 3 : 0;
            return 1; // IPv6
        }

        var all = new List<IPAddress>();
        NetworkInterface[] nics;
        try { nics = NetworkInterface.GetAllNetworkInterfaces(); }
        catch (NetworkInformationException) { return all; }

        foreach (var nic in nics)
        {
            if (nic.OperationalStatus != OperationalStatus.Up
                || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;
            IPInterfaceProperties props;
            try { props = nic.GetIPProperties(); } catch (NetworkInformationException) { continue; }
            foreach (var ua in props.UnicastAddresses)
            {
                var a = ua.Address;
                // IPv6 link-local and scoped site-local addresses need a zone to be dialed, which
                // a QR read on another device cannot supply, so they are skipped.
                if (IPAddress.IsLoopback(a) || a.IsIPv6LinkLocal || a.IsIPv6SiteLocal && a.ScopeId != 0) continue;
                if (a.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)) continue;
                if (!LinkQr.IsLanAddress(a)) continue;
                if (!all.Any(x => x.Equals(a)))
                    all.Add(a);
            }
        }
        // Capped at LinkQr.MaxAddresses, as in StartAsync, so the QR's address list stays bounded.
        return all.OrderBy(Rank).Take(LinkQr.MaxAddresses).ToList();
    }

    // ---- lifecycle -----------------------------------------------------------

    /// <summary>Listen on every LAN address; rotate the QR every <see cref="LinkHostOptions.OfferLifetime"/>.</summary>
    public Task<string> StartAsync(IReadOnlyList<IPAddress>? bindAddresses = null)
    {
        var addrs = (bindAddresses ?? LanAddresses())
            .Where(LinkQr.IsLanAddress).Take(LinkQr.MaxAddresses).ToList();
        // Callers get a fixed code string as the message, matching the ErrorCode style of
        // LinkHostStatus.
        if (addrs.Count == 0) throw new InvalidOperationException("no-lan-address");

        // The configured port on every address; if that fails, one ephemeral port shared by all,
        // which the QR carries explicitly.
        if (!TryBindAll(addrs, _options.Port)) { if (!TryBindAll(addrs, 0)) throw new InvalidOperationException("bind-failed"); }

        // Formatted after binding so the QR carries the port actually in use, including an
        // ephemeral one.
        _addresses = _listeners.Select(l => (IPEndPoint)l.LocalEndpoint).Select(ep => LinkQr.FormatAddress(ep.Address, ep.Port)).ToList();
        foreach (var l in _listeners) _ = AcceptLoopAsync(l);

        var qr = RotateOffer();
        SetStatus(new LinkHostStatus(LinkHostState.Listening));
        return Task.FromResult(qr);
    }

    private bool TryBindAll(List<IPAddress> addrs, int port)
    {
        // Starting from an empty list means a failed first attempt leaves no half-bound listeners
        // behind for the ephemeral retry.
        foreach (var l in _listeners) l.Stop();
        _listeners.Clear();
        try
        {
            foreach (var ip in addrs)
            {
                var l = new TcpListener(ip, port);
                // ExclusiveAddressUse is Windows' spelling of SO_EXCLUSIVEADDRUSE; SO_REUSEADDR would let a
                // second process share the port and accept the same pairing bytes.
                l.Server.ExclusiveAddressUse = true;
                if (ip.AddressFamily == AddressFamily.InterNetworkV6) l.Server.DualMode = false; // v4 has its own listener
                l.Start(backlog: 8);
                _listeners.Add(l);
                // With port 0 the first listener picks the ephemeral port, and every later address
                // is bound to that same number; a clash there falls into the catch and fails the
                // whole attempt.
                if (port == 0) port = ((IPEndPoint)l.LocalEndpoint).Port;
            }
            return true;
        }
        catch (SocketException)
        {
            foreach (var l in _listeners) l.Stop();
            _listeners.Clear();
            return false;
        }
    }

    /// <summary>Revoke the current QR and mint a fresh one.</summary>
    public string RotateOffer()
    {
        PairingOffer offer;
        string qr;
        lock (_gate)
        {
            _offer?.Revoke();
            // The offer is built under the lock so QrText, the timer callback and StopAsync never
            // see a revoked offer as current.
            _offer = LinkHandshake.CreateOffer(_identity, _addresses, null, null, LinkHandshake.DefaultMaxPairingAttempts, _options.Time.GetUtcNow(), _options.OfferLifetime);
            qr = _offer.Qr;
            _expiry?.Dispose();
            // Pin this closure to ITS offer, not to `_offer`: the timer fires off-thread
            // and the offer can be rotated between the timer being armed and its callback.
            // Without the check, a stale timer rotates away the successor offer.
            var current = _offer;
            _expiry = _options.Time.CreateTimer(_ =>
            {
                bool stale;
                // The offer check and the cancellation check share the lock with RotateOffer and
                // StopAsync, so a callback racing a stop sees either the old offer or null and
                // never mints a new one after Stopped.
                lock (_gate) { stale = !ReferenceEquals(_offer, current) || _cts.IsCancellationRequested; }
                if (stale) return;
                RotateOffer();
            }, null, _options.OfferLifetime, Timeout.InfiniteTimeSpan);
        }
        // Raised outside the lock so a handler that reads QrText or rotates again cannot deadlock
        // on _gate.
        OfferChanged?.Invoke(this, qr);
        return qr;
    }

    // ---- accept loop ---------------------------------------------------------

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                // Stop or dispose surfaces here as cancellation, disposal or a socket error; any
                // of them ends this listener's loop.
                break;
            }

            // Refuse anything off-LAN or beyond the connection limit before starting a task for it.
            if (client.Client.RemoteEndPoint is not IPEndPoint remote
                || !LinkQr.IsLanAddress(remote.Address)
                || !_slots.Wait(0))
            {
                client.Dispose();
                continue;
            }
            _ = Task.Run(() => HandleAsync(client));
        }
    }

    private PairingOffer? CurrentOffer { get { lock (_gate) return _offer; } }

    /// <summary>Pair one phone, run the duplicate exchange and report it; always frees the connection slot.</summary>
    private async Task HandleAsync(TcpClient client)
    {
        string? peer = null;
        PairingOffer? used = null;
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
                used = offer;

                peer = session.Peer.Name;
                SetStatus(new LinkHostStatus(LinkHostState.Exchanging, peer));
                LinkInventory inv;
                // The inventory may still be building; keepalives hold the paired link open meanwhile.
                using (session.Channel.StartKeepalive())
                    inv = await _inventory(ct).ConfigureAwait(false);
                var r = await LinkDedupe.RunAsync(session, inv, "pc", ct).ConfigureAwait(false);
                SetStatus(new LinkHostStatus(LinkHostState.Completed, peer, Summary: new LinkExchangeSummary(
                    peer, Convert.ToHexString(session.Peer.Fingerprint), session.Peer.FirstPairing,
                    inv.Entries.Sum(e => e.LocalIds.Count), r.Stats.Candidates, r.Stats.PartialMatches,
                    r.Stats.VerifiedMatches, r.Matches.Sum(m => m.Size), r.Stats.BytesSent, r.Stats.BytesReceived,
                    _options.Time.GetUtcNow())));
            }
        }
        catch (LinkException e) { SetStatus(new LinkHostStatus(LinkHostState.Failed, peer, e.Code)); }
        // After a stop SetStatus reports nothing; a cancelled inventory build ends the exchange as closed.
        catch (OperationCanceledException) { SetStatus(new LinkHostStatus(LinkHostState.Failed, peer, LinkErrorCodes.Closed)); }
        // A file that vanished or locked before its full hash was read.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { SetStatus(new LinkHostStatus(LinkHostState.Failed, peer, "unreadable")); }
        finally
        {
            // The used offer is replaced once its exchange has ended, so the next QR is never one already paired.
            bool current;
            lock (_gate) current = used is not null && ReferenceEquals(_offer, used) && !_cts.IsCancellationRequested;
            if (current) RotateOffer();
            _slots.Release();
        }
    }

    /// <summary>The host's pin store with the rest taken from <see cref="LinkHostOptions.Handshake"/>.</summary>
    private HandshakeOptions PairingOptions() => _options.Handshake is not { } h
        ? new HandshakeOptions { Pins = _pins }
        : new HandshakeOptions
        {
            Pins = _pins, AllowRepin = h.AllowRepin, Ephemeral = h.Ephemeral, Nonce = h.Nonce,
            OnPlaintext = h.OnPlaintext, HandshakeTimeout = h.HandshakeTimeout, IdleTimeout = h.IdleTimeout,
            SupportedVersions = h.SupportedVersions, Rendezvous = h.Rendezvous, WaitTimeout = h.WaitTimeout,
        };

    private void SetStatus(LinkHostStatus s)
    {
        // A cancelled host must not report anything after Stopped.
        if (_cts.IsCancellationRequested) return;
        Status = s;
        StatusChanged?.Invoke(this, s);
    }

    // ---- stop ----------------------------------------------------------------

    public Task StopAsync()
    {
        // The guard keeps a second StopAsync call from cancelling again.
        if (!_cts.IsCancellationRequested) _cts.Cancel();
        foreach (var l in _listeners) l.Stop();
        lock (_gate)
        {
            _expiry?.Dispose();
            _offer?.Revoke();
            _offer = null;
        }
        Status = new LinkHostStatus(LinkHostState.Stopped);
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        // Disposed only after StopAsync, so the timer callback and SetStatus never read a disposed
        // token source during stop.
        _cts.Dispose();
    }
}
