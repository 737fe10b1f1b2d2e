using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using TalbeLio.Core.Link;
using TalbeLio.Engine.Link;
using TalbeLio.Tests.Engine;

namespace TalbeLio.Tests.Link;

public class LinkPairingTests : EngineTemp
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    private Task<LinkInventory> Inventory(string folder, params string[] excluded) =>
        new LinkInventoryBuilder(Fs).BuildAsync([At(folder)], new LinkInventoryOptions { ExcludedRoots = excluded }, null, default);

    private static async Task<LinkException> Refused(Task t) =>
        await Assert.ThrowsAsync<LinkException>(() => t.WaitAsync(Wait));

    [Fact]
    public async Task Phone_pairs_with_the_host_and_finds_exactly_the_shared_files_then_a_changed_key_is_refused()
    {
        string photo = "same photo " + new string('p', 5000), video = "same video " + new string('v', 200_000);
        Write("pc/a.jpg", photo);
        HardLink(At("pc/a.jpg"), "pc/a-link.jpg");
        Write("pc/big.mp4", video);
        Write("pc/only-pc.txt", "pc only");
        Write("pc/empty.txt", "");
        var x = Write("phone/x.jpg", photo);
        var y = Write("phone/y.mp4", video);
        Write("phone/only-phone.txt", "phone only");
        Write("phone/empty.txt", "");
        Write("phone/skip/copy.txt", "pc only");
        var pcInv = await Inventory("pc");
        var phoneInv = await Inventory("phone", At("phone/skip"));

        var pins = new LinkPinStore(At("state"));
        var finals = Channel.CreateUnbounded<LinkHostStatus>();
        var offers = Channel.CreateUnbounded<string>();
        string? qrWhileExchanging = null;
        // The inventory is ready well after the phone's idle limit: the host's keepalives hold the link.
        var idle = new HandshakeOptions { Pins = new MemoryPinStore(), IdleTimeout = TimeSpan.FromSeconds(3) };
        await using var host = new LinkResponderHost(new LinkIdentityStore(At("state")).LoadOrCreate(), pins,
            async _ => { await Task.Delay(4000); return pcInv; }, new LinkHostOptions { Port = 0, Handshake = idle });
        host.StatusChanged += (_, s) =>
        {
            if (s.State == LinkHostState.Exchanging) qrWhileExchanging = host.QrText;
            if (s.State is LinkHostState.Completed or LinkHostState.Failed) finals.Writer.TryWrite(s);
        };
        var qr = await host.StartAsync([IPAddress.Loopback]);
        host.OfferChanged += (_, q) => offers.Writer.TryWrite(q);

        async Task<Stream> Dial()
        {
            var c = new TcpClient();
            await c.ConnectAsync(host.Endpoints[0]);
            return c.GetStream();
        }

        var phone = DeviceIdentity.Create("Phone");
        var session = await LinkHandshake.InitiateAsync(await Dial(), qr, phone, idle).WaitAsync(Wait);
        var result = await LinkDedupe.RunAsync(session, phoneInv, "phone").WaitAsync(Wait);
        Assert.Equal(new[] { x, y }, result.MatchedLocalIds);
        var done = await finals.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        Assert.Equal(LinkHostState.Completed, done.State);
        Assert.True(done.Summary!.FirstPairing);
        Assert.Equal((2, 4, photo.Length + video.Length), (done.Summary.VerifiedMatches, done.Summary.InventoryFiles, (int)done.Summary.MatchedBytes));
        Assert.Equal("Phone", Assert.Single(pins.Devices).Name);

        // The used QR was rotated away once its exchange ended: replaying it meets another ephemeral key.
        Assert.Equal(qr, qrWhileExchanging);
        Assert.NotEqual(qr, await offers.Reader.ReadAsync().AsTask().WaitAsync(Wait));
        Assert.Equal("ephemeral-mismatch", (await Refused(LinkHandshake.InitiateAsync(await Dial(), qr, phone))).Code);
        Assert.Equal("closed", (await finals.Reader.ReadAsync().AsTask().WaitAsync(Wait)).ErrorCode);

        // Same name, new key: the pin from the first pairing refuses it (and stays as it was).
        await Refused(LinkHandshake.InitiateAsync(await Dial(), host.QrText!, DeviceIdentity.Create("Phone")));
        Assert.Equal("pin-mismatch", (await finals.Reader.ReadAsync().AsTask().WaitAsync(Wait)).ErrorCode);
        Assert.Equal(phone.Fingerprint, pins.Get("Phone"));
    }

    [Fact]
    public async Task Responder_refuses_a_wrong_secret_an_expired_or_spent_offer_and_a_peer_that_stops()
    {
        var pc = DeviceIdentity.Create("PC");
        var phone = DeviceIdentity.Create("Phone");
        string[] addr = ["127.0.0.1:47610"];

        static async Task<(Stream Phone, Stream Pc)> Loopback()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var c = new TcpClient();
            var connect = c.ConnectAsync((IPEndPoint)l.LocalEndpoint);
            var server = await l.AcceptTcpClientAsync();
            await connect;
            l.Stop();
            return (c.GetStream(), server.GetStream());
        }

        async Task<string> Respond(PairingOffer offer, Func<Stream, Task> phoneSide)
        {
            var (p, pcEnd) = await Loopback();
            var phoneTask = Task.Run(async () =>
            {
                try { await phoneSide(p); } catch (LinkException) { }
            });
            var e = await Refused(LinkHandshake.RespondAsync(pcEnd, offer));
            await phoneTask.WaitAsync(Wait);
            return e.Code;
        }

        var offer = LinkHandshake.CreateOffer(pc, addr);
        var wrongSecret = LinkQr.Encode(offer.Payload with { S = LinkCrypto.RandomBytes(16) });
        Assert.Equal("auth-failed", await Respond(offer, s => LinkHandshake.InitiateAsync(s, wrongSecret, phone)));

        var expired = LinkHandshake.CreateOffer(pc, addr, lifetime: TimeSpan.Zero);
        Assert.Equal("expired", await Respond(expired, s => LinkHandshake.InitiateAsync(s, expired.Qr, phone)));

        // One attempt: the first pairing uses it, the next one on the same offer is refused.
        var single = LinkHandshake.CreateOffer(pc, addr, maxAttempts: 1);
        var (ph, pcs) = await Loopback();
        var first = LinkHandshake.RespondAsync(pcs, single);
        using (await LinkHandshake.InitiateAsync(ph, single.Qr, phone).WaitAsync(Wait))
        using (await first.WaitAsync(Wait)) { }
        Assert.Equal("auth-failed", await Respond(single, s => LinkHandshake.InitiateAsync(s, single.Qr, phone)));

        // The phone says hello and then goes away.
        Assert.Equal("closed", await Respond(LinkHandshake.CreateOffer(pc, addr), async s =>
        {
            var hello = LinkHandshake.HelloMsg("hello", new List<int> { 1 }, LinkCrypto.X25519KeyPair().PublicKey, LinkCrypto.RandomBytes(16));
            await new FramedConnection(s).SendBodyAsync(LinkEncoding.Encode(hello));
            s.Dispose();
        }));
    }
}
