/*
 * Drives the Link page. It lists saved receive folders and paired devices, and runs a
 * LinkResponderHost that listens on the local network, shows a pairing QR code and reports
 * exchange status. StartAsync checks the network profile, loads or creates the device identity,
 * starts a background inventory build and then the host, whose inventory callback awaits that
 * build. Callbacks from the pin store, the host and the inventory task are queued onto the UI
 * dispatcher before they touch bound state. StopAsync cancels the inventory, unsubscribes from pin
 * changes and disposes the host; folder edits rebuild the inventory while listening.
 */
using System.Linq;

using TalbeLio.App.Services;

using TalbeLio.Core.Link;
using TalbeLio.Engine.Link;
using TalbeLio.Windows.Platform.Link;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Streams;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;

namespace TalbeLio.App.ViewModels;

public sealed partial class LinkViewModel : ObservableObject
{
    /// <summary>
    /// Null while stopped. StartAsync and StopAsync clear the field before awaiting disposal, so
    /// the same host is not disposed twice through it.
    /// </summary>
    private LinkResponderHost? _host;
    /// <summary>
    /// Replaced on every RestartInventory call, which cancels the previous source first.
    /// </summary>
    private CancellationTokenSource? _inventoryCts;
    /// <summary>
    /// The host's callback reads this field each time it runs, so it always waits on whichever
    /// build RestartInventory started last.
    /// </summary>
    private Task<LinkInventory>? _inventory;
    private DeviceIdentity? _identity;
    private readonly AppServices _services = AppServices.Current;
    /// <summary>
    /// Dispatcher of the thread that constructs the view model; every background callback is queued
    /// here before it updates bound properties.
    /// </summary>
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();

    public ObservableCollection<LinkFolderItem> Folders { get; } = [];
    public ObservableCollection<LinkDeviceItem> Devices { get; } = [];
    /// <summary>
    /// Kept in a field so StartAsync and StopAsync can remove the same delegate instance; a fresh
    /// lambda would not match on unsubscribe.
    /// </summary>
    private readonly EventHandler _pinsChanged;

    public LinkViewModel()
    {
        LoadFolders();
        LoadDevices();

        _pinsChanged = (_, _) => _ui.TryEnqueue(LoadDevices);
        _services.LinkPins.Changed += _pinsChanged;

        // Initial command with the default port; StartAsync updates it once bound.
        string? exe = System.Environment.ProcessPath;
        // Falls back to an empty command when the process path is unknown or relative, in which
        // case CopyFirewallCommand does nothing.
        FirewallCommand = exe is not null && Path.IsPathFullyQualified(exe)
            ? LinkFirewall.ManualCommand(exe, LinkQr.DefaultPort) : string.Empty;
    }

    private void LoadFolders()
    {
        Folders.Clear();

        // Annotate whether each saved folder is standard.
        IReadOnlyList<string> roots = LinkFolderPolicy.StandardMediaRoots(_services.Tokens);
        foreach (var folder in _services.LinkFolders)
        {
            var standard = LinkFolderPolicy.IsStandardMediaFolder(folder, roots, true);
            Folders.Add(new LinkFolderItem(folder, standard));
        }

        // Setting the count also raises HasNoFolders through NotifyPropertyChangedFor.
        FolderCount = Folders.Count;

        HasNonStandardFolders = Folders.Any(f => f.IsNonStandard);
    }

    private void LoadDevices()
    {
        Devices.Clear();
        // Rebuilds the whole list from the pin store, both at construction and whenever the store
        // reports a change while subscribed.
        foreach (var device in _services.LinkPins.Devices)
        {
            Devices.Add(new LinkDeviceItem(device));
        }

        DeviceCount = Devices.Count;
    }

    public async Task StartAsync()
    {
        // Subscribe when listening starts (makes StartAsync idempotent)
        _services.LinkPins.Changed -= _pinsChanged;
        // Removing before adding keeps exactly one subscription, even though the constructor
        // already subscribed and StartAsync may run repeatedly.
        _services.LinkPins.Changed += _pinsChanged;

        ErrorText = null;
        HasIdentityError = false;
        IsPublicNetwork = false;
        StatusText = L.Get("winapp.link.status.starting");

        // On a Public profile the host is never started: the method returns before the identity is
        // loaded and before any inventory build.
        if (LinkPlatform.CurrentProfile() == LinkNetworkProfile.Public)
        {
            IsPublicNetwork = true;
            StatusText = L.Get("winapp.link.status.stopped");
            return;
        }

        try
        {
            // Only the four exception types below are handled; any other exception propagates out
            // of StartAsync.
            _identity = _services.LinkIdentity.LoadOrCreate();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Any file we can't use makes the server unreliable to pair with
            HasIdentityError = true;
            StatusText = L.Get("winapp.link.status.stopped");
            return;
        }

        FingerprintText = L.Format("winapp.link.pcFingerprint", ("fingerprint", Short(_identity.Fingerprint)));

        // Started before the host is created, so the host's callback always finds a task in
        // _inventory.
        RestartInventory();

        // A host still listening from an earlier start is disposed first, so its listener and
        // handlers do not outlive it.
        if (_host is { } previous)
        {
            _host = null;
            await previous.DisposeAsync();
        }

        // WaitAsync lets an exchange stop waiting when its own token is cancelled, while the
        // shared build keeps running for later exchanges.
        _host = new(_identity, _services.LinkPins,
            ct => _inventory!.WaitAsync(ct));

        _host.StatusChanged += (_, s) => _ui.TryEnqueue(() => OnStatus(s));
        // The task returned by ShowQrAsync is discarded here, so an exception while rendering a
        // rotated offer is not observed by this handler.
        _host.OfferChanged += (_, qr) => _ui.TryEnqueue(() => _ = ShowQrAsync(qr));

        try
        {
            string qr = await _host.StartAsync();
            // With no endpoints, the default port is used for the firewall command.
            int port = _host.Endpoints.FirstOrDefault()?.Port ?? LinkQr.DefaultPort;
            AddressesText = L.Format("winapp.link.addresses",
                ("addresses", string.Join(", ", _host.Endpoints.Select(e => LinkQr.FormatAddress(e.Address, e.Port)))));

            // The command uses the EXACT port that binds (for fallback, too)
            string? exe = System.Environment.ProcessPath;
            if (exe is not null && Path.IsPathFullyQualified(exe))
            {
                FirewallCommand = LinkFirewall.ManualCommand(exe, port);
            }

            IsListening = true;
            await ShowQrAsync(qr);
        }
        catch (InvalidOperationException ex)
        {
            // The host reports a missing LAN address with the exact message "no-lan-address"; any
            // other InvalidOperationException is shown as a bind failure.
            ErrorText = ex.Message == "no-lan-address" ? L.Get("winapp.link.noLan") : L.Get("winapp.link.bindFailed");
            StatusText = L.Get("winapp.link.status.stopped");

            // Cancels the inventory just started and disposes the half-started host, leaving the
            // view model fully stopped.
            await StopAsync();
        }
    }

    public async Task StopAsync()
    {
        _inventoryCts?.Cancel();

        // After a stop, pin changes no longer refresh Devices until StartAsync subscribes again.
        _services.LinkPins.Changed -= _pinsChanged;

        LinkResponderHost? h = _host;
        if (h is not null)
        {
            _host = null;
            await h.DisposeAsync();
        }

        IsListening = false;
        // No offer (listening stopped) means no QR
        QrImage = null;
    }

    /// <summary>
    /// Example: a fingerprint starting with bytes AB 12 3C 4D gives "AB12-3C4D". The array needs at
    /// least four bytes, or the range hex[4..8] throws.
    /// </summary>
    private static string Short(byte[] fp)
    {
        var hex = Convert.ToHexString(fp);
        return (hex[..4] + "-" + hex[4..8]).ToUpperInvariant();
    }

    private void RestartInventory()
    {
        // Asks any older build to stop before a new source replaces it, so only the newest build
        // is meant to keep reporting.
        _inventoryCts?.Cancel();
        _inventoryCts = new CancellationTokenSource();
        // Progress<T> captures the synchronization context of the caller, so when RestartInventory
        // runs on the UI thread, progress updates land there too.
        var progress = new Progress<LinkInventoryProgress>(p =>
            InventoryText = L.Format("winapp.link.inventoryBuilding", ("count", p.FilesHashed)));

        InventoryText = L.Format("winapp.link.inventoryBuilding", ("count", 0));
        var task = _services.BuildLinkInventoryAsync(progress, _inventoryCts.Token);
        _inventory = task;

        // Only a successful build replaces the progress text. A cancelled or faulted build leaves
        // the last progress text in place. The total counts every local id of every entry; for
        // example, two entries with 3 and 2 ids show 5.
        _ = task.ContinueWith(t =>
        {
            if (t.IsCompletedSuccessfully)
            {
                _ui.TryEnqueue(() =>
                    InventoryText = L.Format("winapp.link.inventory", ("count",
                        t.Result.Entries.Sum(e => e.LocalIds.Count))));
            }
        }, TaskScheduler.Default);
    }

    private async Task ShowQrAsync(string qr)
    {
        // Renders the offer to PNG bytes with LinkQrImage.Png, passing 8 as its second argument.
        // The bytes are written into an in-memory stream, which BitmapImage then decodes.
        byte[] png = LinkQrImage.Png(qr, 8);
        var bmp = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
        using var stream = new InMemoryRandomAccessStream();
        using var writer = new DataWriter(stream.GetOutputStreamAt(0));

        writer.WriteBytes(png);
        await writer.StoreAsync();
        await writer.FlushAsync();
        // Detaching keeps the stream open when the writer is disposed. Rewinding to 0 lets the
        // bitmap read the PNG from its first byte.
        writer.DetachStream();

        stream.Seek(0);
        await bmp.SetSourceAsync(stream);
        QrImage = bmp;

        // An offer arriving mid-pairing leaves the Pairing status alone. In any other state while
        // listening, it switches the status back to Listening.
        if (IsListening && StatusText != L.Get("winapp.link.status.pairing"))
        {
            // After success/failure, the next offer restores listening in the status
            StatusText = L.Get("winapp.link.status.listening");
        }
    }

    private void OnStatus(LinkHostStatus s)
    {
        switch (s.State)
        {
            case LinkHostState.Listening:
                StatusText = L.Get("winapp.link.status.listening");
                break;
            case LinkHostState.Pairing:
                StatusText = L.Get("winapp.link.status.pairing");
                break;
            case LinkHostState.Exchanging:
                StatusText = L.Format("winapp.link.status.exchanging", ("name", s.PeerName ?? "?"));
                break;
            // A Completed status without a summary matches no case, and all text stays unchanged.
            case LinkHostState.Completed when s.Summary is { } sum:
                StatusText = L.Format("winapp.link.status.completed", ("name", sum.PeerName));
                HasResult = true;
                // The first-pairing sentence is prefixed only when the summary marks this as the
                // first pairing with that peer.
                ResultText = (sum.FirstPairing ? L.Format("winapp.link.firstPairing", ("name", sum.PeerName)) + " " : string.Empty)
                    + L.Format("winapp.link.resultBody",
                        ("files", sum.InventoryFiles), ("matches", sum.VerifiedMatches), ("size", L.Bytes(sum.MatchedBytes)));
                ResultDetail = L.Format("winapp.link.resultDetail",
                    ("candidates", sum.Candidates), ("partial", sum.PartialMatches), ("sent", L.Bytes(sum.BytesSent)), ("received", L.Bytes(sum.BytesReceived)));

                break;
            case LinkHostState.Failed:
                StatusText = L.Format("winapp.link.status.failed", ("reason", ErrorMessage(s.ErrorCode)));
                break;
        }
    }

    /// <summary>
    /// Groups host error codes into rescan, security and disconnect messages. Unknown codes are
    /// shown raw, with "?" for null.
    /// </summary>
    public static string ErrorMessage(string? code) => code switch
    {
        "auth-failed" or "offer-consumed" => L.Get("winapp.link.error.rescan"),
        "ephemeral-mismatch" or "identity-mismatch" or "pin-mismatch" or "bad-signature" => L.Get("winapp.link.error.security"),
        "timeout" or "closed" or "truncated" => L.Get("winapp.link.error.disconnected"),
        _ => L.Format("winapp.link.error.other", ("code", code ?? "?"))
    };

    /// <summary>
    /// Does nothing when no host is running.
    /// </summary>
    [RelayCommand]
    private void NewQr() => _host?.RotateOffer();

    /// <summary>
    /// Only updates the pin store; Devices refreshes through the Changed handler while subscribed.
    /// </summary>
    public void Forget(string name) => _services.LinkPins.Forget(name);

    public void AddFolder(string path)
    {
        // Only accept rooted paths.
        if (!Path.IsPathFullyQualified(path))
        {
            return;
        }

        // Adding a folder changes the inventory a new pairing would offer: rebuild it
        // so the next exchange matches the folder list shown here.
        _services.SetLinkFolders(_services.LinkFolders.Append(path));
        LoadFolders();
        // While stopped there is no inventory to refresh; StartAsync builds a new one on the next
        // start.
        if (IsListening)
        {
            RestartInventory();
        }
    }

    public void RemoveFolder(string path)
    {
        // The comparison ignores case, so every saved entry differing from path only in case is
        // removed too.
        _services.SetLinkFolders(_services.LinkFolders.Where(f => !string.Equals(f, path, StringComparison.OrdinalIgnoreCase)));
        LoadFolders();
        if (IsListening)
        {
            RestartInventory();
        }
    }

    [RelayCommand]
    private async Task AddFirewallRuleAsync()
    {
        string? exe = System.Environment.ProcessPath;
        if (exe is null || !Path.IsPathFullyQualified(exe))
        {
            return;
        }

        // Uses the port the running host bound, otherwise the default port.
        int port = _host?.Endpoints.FirstOrDefault()?.Port ?? LinkQr.DefaultPort;
        bool ok = await LinkPlatform.RequestPrivateFirewallRuleAsync(exe, port);
        FirewallStatus = ok ? L.Get("winapp.link.firewallDone") : L.Get("winapp.link.firewallDeclined");
    }

    [RelayCommand]
    private void CopyFirewallCommand()
    {
        // FirewallCommand is empty when the process path was not fully qualified.
        if (string.IsNullOrEmpty(FirewallCommand))
        {
            return;
        }

        var pkg = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
        pkg.SetText(FirewallCommand);
        global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
        FirewallStatus = L.Get("winapp.link.firewallCopied");
    }

    [RelayCommand]
    private void OpenNetworkSettings() => LinkPlatform.OpenNetworkSettings();

    /// <summary>
    /// The running host is stopped first, so nothing keeps listening with the old identity;
    /// StartAsync then runs again and a new identity is loaded or created.
    /// </summary>
    public async Task ResetIdentityAsync()
    {
        await StopAsync();
        _services.LinkIdentity.Reset();
        await StartAsync();
    }

    /// <summary>
    /// Recomputed on read; its change notification is raised by ErrorText's
    /// NotifyPropertyChangedFor.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorText);
    public bool HasNoDevices => DeviceCount == 0;
    public bool HasNoFolders => FolderCount == 0;

    /// <summary>
    /// The MVVM toolkit generates a public property from each field, such as QrImage from _qrImage,
    /// that raises PropertyChanged on set.
    /// </summary>
    [ObservableProperty] private ImageSource? _qrImage;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string _addressesText = string.Empty;
    [ObservableProperty] private string _fingerprintText = string.Empty;
    [ObservableProperty] private string _inventoryText = string.Empty;
    [ObservableProperty] private string _resultText = string.Empty;
    [ObservableProperty] private string _resultDetail = string.Empty;
    [ObservableProperty] private string? _firewallStatus;
    [ObservableProperty] private string _firewallCommand = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string? _errorText;
    [ObservableProperty] private bool _isListening;
    [ObservableProperty] private bool _isPublicNetwork;
    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private bool _hasIdentityError;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNoDevices))] private int _deviceCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNoFolders))] private int _folderCount;

    /// <summary>True when at least one saved folder is not standard.</summary>
    [ObservableProperty] private bool _hasNonStandardFolders;
}
