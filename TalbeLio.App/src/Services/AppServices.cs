using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using TalbeLio.Core.Elevation;
using TalbeLio.Core.Json;
using TalbeLio.Core.Model;
using TalbeLio.Core.Paths;
using TalbeLio.Core.Receipt;
using TalbeLio.Core.Link;
using TalbeLio.Core.Rules;
using TalbeLio.Core.Space;
using TalbeLio.Core.Transparency;
using TalbeLio.Engine;
using TalbeLio.Engine.Cleanup;
using TalbeLio.Engine.IO;
using TalbeLio.Engine.Link;
using TalbeLio.Engine.Receipts;
using TalbeLio.Engine.Reports;
using TalbeLio.Engine.Scanning;
using TalbeLio.Engine.Space;
using TalbeLio.Windows.Platform;
using TalbeLio.Windows.Platform.Files;

namespace TalbeLio.App.Services;

/// <summary>Process-wide services, settings and "last result".</summary>
public sealed class AppServices
{
    /// <summary>
    /// Release-channel Ed25519 verification key for the bundled rule pack. It ships with the
    /// application, so the verification key is never taken from the bundle alone.
    /// This is a public verification key, not a secret.
    /// </summary>
    private const string ProductionPublicKeyPem = "-----BEGIN PUBLIC KEY-----\r\nMCowBQYDK2VwAyEA0ZFf19AAs0rW8GUj4G3uHMHeT5PHL4UJ/TuGIquRZmE=\r\n-----END PUBLIC KEY-----";

    /// <summary>
    /// Transparency-log Ed25519 verification key. When blank, no log key is passed on.
    /// </summary>
    private const string ProductionLogPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\r\nMCowBQYDK2VwAyEAd9w7W9lSKBBK0bLzonhYtcp3zruDnnX5THbaX0hpNo4=\r\n-----END PUBLIC KEY-----";

    public static AppServices Current { get; } = new AppServices();

    public SettingsStore Settings { get; } = new();

    public LoadedRulePack? Pack { get; private set; }
    public string? PackError { get; private set; }
    public RuleMatcher? Matcher { get; private set; }

    public QuarantineManager? Quarantine { get; private set; }
    public RecoveryResult? StartupRecovery { get; private set; }
    public PackTransparencyResult? PackTransparency { get; private set; }
    public CleanupReceipt? LastReceipt { get; private set; }

    public IReadOnlyList<Finding> LastFindings { get; private set; } = Array.Empty<Finding>();

    public void Initialize()
    {
        L.SetLanguage(Settings.Current.Language);

        try
        {
            var production = new List<Ed25519PublicKey>();
            if (!string.IsNullOrWhiteSpace(ProductionPublicKeyPem))
            {
                production.Add(Ed25519PublicKey.FromPem(ProductionPublicKeyPem, "prod"));
            }

            var productionLog = new List<Ed25519PublicKey>();
            if (!string.IsNullOrWhiteSpace(ProductionLogPublicKeyPem))
            {
                productionLog.Add(Ed25519PublicKey.FromPem(ProductionLogPublicKeyPem, "prod-log"));
            }

            var bundleDir = Path.Combine(AppPaths.AppDir, "rules");
            var update = ReleaseTrust.LoadBundled(bundleDir, production, productionLog);
            Pack = update.Loaded;
            PackTransparency = update.Transparency;
            // The stored head and the head just verified are combined through
            // TrustedHeadStore.Effective before saving. This runs only after LoadBundled has
            // returned, so a pack that threw leaves the stored head untouched.
            _trustedHead.Save(TrustedHeadStore.Effective(_trustedHead.Load(), update.Transparency.TrustedHead));
            // Matcher is assigned only after the pack, transparency result and trusted head have
            // all gone through. On any of the caught exceptions, Matcher and Quarantine both stay
            // null.
            Matcher = new RuleMatcher(Pack.Pack, "windows", TestHooks.Tokens());
        }
        catch (Exception ex)
            when (ex is RulePackException or IOException or FormatException
                      or TransparencyException or System.Text.Json.JsonException
                      or UnauthorizedAccessException)
        {
            // Quarantine setup, startup recovery and purge are skipped when the pack fails to
            // load. Later CleanAsync calls then throw with this message.
            PackError = ex.Message;
            return;
        }

        // Quarantine staging uses Matcher.Guard, the same guard that decides roots in CleanAsync
        // and AddToReview. A path that one check accepts is therefore judged by the same rules
        // everywhere.
        Quarantine = new QuarantineManager(_fs, new QuarantineOptions
        {
            QuarantineRoot = Settings.Current.QuarantineRoot ?? AppPaths.DefaultQuarantineRoot,
            Guard          = Matcher.Guard,  // the SAME guard sets as scan/clean/link
            LockProbe      = new RestartManagerLockProbe(),
            IsElevated     = Elevation.IsElevated,
        });

        // Recover runs before Purge, so operations that were left unfinished are resolved before
        // old entries are removed by age.
        StartupRecovery = Quarantine.Recover();

        // Settings are stored as editable files, so clamp before trusting: a bogus
        // retention must not feed TimeSpan.FromDays an unbounded or negative value.
        Quarantine.Purge(TimeSpan.FromDays(Math.Clamp(Settings.Current.QuarantineRetentionDays, 1, 365)));
    }

    public IReadOnlyDictionary<string, string> Tokens { get; } = TestHooks.Tokens();

    /// <summary>
    /// Every distinct rule with at least one target on this platform.
    /// </summary>
    public IReadOnlyList<Rule> ScanRules
        => Matcher?.Targets.Select(t => t.Rule).DistinctBy(r => r.Id).ToList() ?? (IReadOnlyList<Rule>)Array.Empty<Rule>();

    /// <summary>
    /// Scans once and remembers findings in <see cref="LastFindings"/>.
    /// </summary>
    public async Task<IReadOnlyList<Finding>> ScanAsync(IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        if (Matcher is null)
        {
            return Array.Empty<Finding>();
        }

        var scanner = new Scanner(_fs, Matcher);
        var list = new List<Finding>();
        // The tally is cleared before the walk begins, so counts from an earlier scan are never
        // added to this one.
        LiveTally.Clear();

        // Run the walk on a background thread.
        await Task.Run(async () =>
        {
            await foreach (var f in scanner.ScanAsync(progress, ct).ConfigureAwait(false))
            {
                list.Add(f);
                // The first hit for a rule inserts (1, bytes), and each later hit adds to the
                // stored pair. For example, three hits of 10, 20 and 30 bytes give (3, 60).
                LiveTally.AddOrUpdate(f.RuleId, (1, f.File.ReclaimableBytes),
                    (_, t) => (t.Count + 1, t.Bytes + f.File.ReclaimableBytes));
            }
        }, ct).ConfigureAwait(false);

        // LastFindings and the settings are updated only after the walk finishes. A cancelled scan
        // throws out of the await above and leaves the previous findings in place.
        LastFindings = list;
        Settings.Current.LastScanAt               = DateTimeOffset.Now;
        // Only Safe-risk findings count toward the reclaimable total kept in settings.
        Settings.Current.LastScanReclaimableBytes = list.Where(f => f.Risk == Risk.Safe).Sum(f => f.File.ReclaimableBytes);
        Settings.Save();
        return list;
    }

    public static bool NeedsHelper(Finding f)
        => f.Requires.Contains("admin") && !Elevation.IsElevated;

    /// <summary>
    /// Cleans the explicitly selected findings, a full report per outcome.
    /// </summary>
    public Task<OperationResult> CleanAsync(IEnumerable<Finding> ruleSelected, CancellationToken ct)
        => CleanAsync(ruleSelected, Array.Empty<Finding>(), ct);

    public Task<OperationResult> CleanAsync(
        IEnumerable<Finding> ruleSelected,
        IEnumerable<Finding> confirmedUserMediaItems,
        CancellationToken ct)
    {
        if (Quarantine is null || Matcher is null)
        {
            throw new InvalidOperationException(PackError ?? "not initialized");
        }

        // Findings that need the elevated helper get no root here.
        var requests = CleanupSelection.Build(ruleSelected, confirmedUserMediaItems, f =>
        {
            // Admin findings get a null root, so the in-process quarantine does not stage them.
            // They go through CleanElevatedAsync instead.
            if (NeedsHelper(f))
            {
                return null;
            }

            // The first target of the finding's rule whose root the guard allows for this path is
            // used. A rule with several roots therefore resolves to whichever root actually
            // contains the file.
            if (Matcher.Targets.FirstOrDefault(t =>
                    t.Rule.Id == f.RuleId && Matcher.Guard.Check(t.Root, f.File.Path).Allowed) is { } target)
            {
                return target.Root.Value;
            }

            // Items added for review have no matching rule target; use their approved root.
            return _manualRoots.GetValueOrDefault(f.File.Path);
        });

        return Quarantine.QuarantineAsync(requests, ct);
    }

    /// <summary>One round trip for the whole selection through the elevated helper.</summary>
    public async Task<ElevatedCleanResult?> CleanElevatedAsync(IEnumerable<Finding> selected, CancellationToken ct)
    {
        var requests = new List<HelperRequest>();

        // Chunk per rule and keep one request slot free for the final operation list.
        foreach (var group in selected.Where(NeedsHelper).GroupBy(f => f.RuleId, StringComparer.Ordinal))
        {
            // Each request carries at most 256 items. A rule with 600 admin findings, for example,
            // becomes three requests of 256, 256 and 88 items.
            foreach (var chunk in group.Chunk(HelperProtocol.MaxItemsPerRequest))
            {
                requests.Add(HelperClientSession.Op("quarantine-rule-paths") with
                {
                    RuleId = group.Key,
                    Items = chunk.Select(f =>
                        new HelperFileItem(f.File.Path, f.File.SizeBytes, f.File.LastWriteUtc.UtcTicks)).ToList(),
                });
            }
        }

        if (requests.Count == 0)
        {
            return new ElevatedCleanResult(0, Array.Empty<string>(), Array.Empty<string>());
        }

        // Sixty-two rule chunks plus the list-operations request appended below make 63 requests
        // in the single helper round trip. Chunks past the 62nd are dropped here, and their
        // findings are neither quarantined nor reported as failed.
        if (requests.Count > 62)
        {
            requests = requests.Take(62).ToList();
        }

        // The list-operations request is added after the chunks, so its response is the only one
        // with Operations set. The loop below relies on that to tell it apart from per-rule
        // results.
        requests.Add(HelperClientSession.Op("list-operations"));

        var run = await Elevation.RunHelperAsync(requests, ct).ConfigureAwait(false);
        if (run is null)
        {
            return null;
        }

        // The operation list is remembered; every other response is one request's result.
        var quarantined = new List<string>();
        var failed = new List<string>();
        foreach (var r in run.Responses)
        {
            // An operation-list response is stored in settings and is not counted as a success or
            // a failure.
            if (r.Operations is not null)
            {
                RememberAdminOperations(r.Operations);
                continue;
            }

            if (!r.Ok)
            {
                failed.Add(r.Error ?? "failed");
                continue;
            }

            // Only items whose outcome is exactly "Quarantined" are counted. Any other per-item
            // outcome inside an Ok response is left out of both lists.
            quarantined.AddRange(r.Items?.Where(i => i.Outcome == "Quarantined").Select(i => i.Path) ?? Array.Empty<string>());
        }

        return new ElevatedCleanResult(quarantined.Count, quarantined, failed);
    }

    /// <summary>What is in the service's operation log, read fresh.</summary>
    public async Task<IReadOnlyList<HelperOperationSummary>?> RefreshAdminOperationsAsync(CancellationToken ct)
    {
        var run = await Elevation.RunHelperAsync([HelperClientSession.Op("list-operations")], ct).ConfigureAwait(false);
        if (run is null)
        {
            return null;
        }

        // The pattern accepts exactly one Ok response that carries an operation list. Zero
        // responses, extra responses or a missing list all throw.
        if (run.Responses is not [{ Ok: true, Operations: { } }])
        {
            throw new HelperProtocolException(
                run.Responses.FirstOrDefault()?.Error ?? "failed",
                "list-operations failed");
        }

        RememberAdminOperations(run.Responses[0].Operations!);
        return Settings.Current.AdminOperations;
    }

    public async Task<HelperResponse?> RollbackAdminOperationAsync(string operationId, CancellationToken ct)
    {
        if (!HelperRequestValidator.IsValidOperationId(operationId))
        {
            throw new ArgumentException("operation id", nameof(operationId));
        }

        var run = await Elevation.RunHelperAsync(
            [HelperClientSession.Op("rollback-operation") with { OperationId = operationId }, HelperClientSession.Op("list-operations")],
            ct).ConfigureAwait(false);
        if (run is null)
        {
            return null;
        }

        // The refreshed list is remembered only when the second response carries operations. A
        // rollback response with nothing after it leaves the stored list unchanged.
        if (run.Responses.Count > 1 && run.Responses[1].Operations is { } refreshed)
        {
            RememberAdminOperations(refreshed);
        }

        // When the helper returns no responses at all, the caller still gets a failed response
        // instead of null. Null is reserved for the helper not having run.
        return run.Responses.FirstOrDefault() ?? HelperResponse.Fail(0, "failed");
    }

    private void RememberAdminOperations(IReadOnlyList<HelperOperationSummary> ops)
    {
        Settings.Current.AdminOperations = ops.ToList();
        Settings.Current.AdminOperationsCheckedAt = DateTimeOffset.Now;
        Settings.Save();
    }

    /// <summary>
    /// Removes these paths from the remembered findings WITHOUT re-scanning.
    /// </summary>
    public void Forget(IEnumerable<string> paths)
    {
        // Paths are compared ignoring case, matching the keys of _manualRoots, so a path given in
        // different casing still removes the finding and its root.
        var gone = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        LastFindings = LastFindings.Where(f => !gone.Contains(f.File.Path)).ToList();
        foreach (var path in gone)
        {
            _manualRoots.Remove(path);
        }
    }

    public PathGuard? Guard => Matcher?.Guard;

    /// <param name="root">
    /// The approved root the review items came from; remembered per item so a later clean
    /// can stage it.
    /// </param>
    public int AddToReview(IEnumerable<Finding> findings, string root)
    {
        // The set starts from the paths already present and is grown by Add, so duplicates in the
        // input and items already in LastFindings are each added at most once.
        var have = new HashSet<string>(LastFindings.Select(f => f.File.Path), StringComparer.OrdinalIgnoreCase);
        var added = new List<Finding>();
        foreach (var f in findings)
        {
            // When the guard is null, which happens when the pack did not load, nothing is added
            // and the method returns 0.
            if (Guard is not null
                && Guard.Check(root, f.File.Path).Allowed
                && have.Add(f.File.Path))
            {
                // The approved root is recorded per path so that CleanAsync can resolve a root for
                // items that have no matching rule target.
                _manualRoots[f.File.Path] = root;
                added.Add(f);
            }
        }

        LastFindings = [.. LastFindings, .. added];
        return added.Count;
    }

    // ── Volume / driver space ───────────────────────────────

    /// <summary>
    /// Walks a whole volume in the elevated helper and returns its size tree.
    /// Null means the helper was not run.
    /// </summary>
    public async Task<(SpaceNode Tree, HelperVolumeSummary Summary)?> ScanVolumeElevatedAsync(
        char driveLetter,
        CancellationToken ct)
    {
        var run = await Elevation.RunHelperAsync(
            [HelperClientSession.Op("enumerate-volume-sizes") with { Volume = driveLetter.ToString() }],
            ct).ConfigureAwait(false);
        if (run is null)
        {
            return null;
        }

        // This requires exactly one Ok response that carries directory sizes. VolumeSummary is
        // read from that same response.
        if (run.Responses is not [{ Ok: true, Directories: { } dirs } response])
        {
            throw new HelperProtocolException(
                run.Responses.FirstOrDefault()?.Error ?? "failed",
                "enumerate-volume-sizes failed");
        }

        return (SpaceTree.FromDirectorySizes($"{driveLetter}:", dirs), response.VolumeSummary!);
    }

    public static bool HelperAvailable => Elevation.IsHelperAvailable;

    /// <summary>
    /// Asks the helper for a System-Restore point and records the outcome; errors become a status.
    /// </summary>
    public async Task<RestorePointStatus> CreateRestorePointAsync(CancellationToken ct)
    {
        RestorePointStatus outcome;
        try
        {
            var run = await Elevation.RunHelperAsync(
                    [HelperClientSession.Op("create-restore-point")],
                    ct)
                .ConfigureAwait(false);
            // A null run means the helper was not run and is recorded as Declined. A missing
            // response or an unrecognised status is recorded as Failed.
            outcome = run is null
                ? RestorePointStatus.Declined
                : run.Responses.FirstOrDefault()?.Status switch
                {
                    "created" => RestorePointStatus.Created,
                    "throttled" => RestorePointStatus.Throttled,
                    "disabled" => RestorePointStatus.Disabled,
                    "notelevated" => RestorePointStatus.NotElevated,
                    _ => RestorePointStatus.Failed,
                };
        }
        catch (FileNotFoundException)
        {
            outcome = RestorePointStatus.HelperMissing;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or HelperProtocolException or OperationCanceledException or System.ComponentModel.Win32Exception
            or TimeoutException)
        {
            outcome = RestorePointStatus.Failed;
        }

        // The attempt time and outcome are saved for every path, including failures, so the
        // settings always show the most recent attempt.
        Settings.Current.LastRestorePointAt = DateTimeOffset.Now;
        Settings.Current.LastRestorePointOutcome = outcome.ToString();
        Settings.Save();
        TestHooks.Event("restore-point", outcome.ToString());
        return outcome;
    }

    public static string RestorePointText(RestorePointStatus outcome) => outcome switch
    {
        RestorePointStatus.Created => L.Get("winapp.restorePoint.created"),
        RestorePointStatus.Throttled => L.Get("winapp.restorePoint.throttled"),
        RestorePointStatus.Disabled => L.Get("winapp.restorePoint.disabled"),
        RestorePointStatus.NotElevated => L.Get("winapp.restorePoint.notElevated"),
        RestorePointStatus.Declined => L.Get("winapp.restorePoint.declined"),
        RestorePointStatus.HelperMissing => L.Get("winapp.elevation.helperMissing"),
        _ => L.Get("winapp.restorePoint.failed"),
    };

    // ── Reports ─────────────────────────────────────────────

    public Report BuildReport()
    {
        var (total, free) = SystemDrive();
        return ReportExport.Build(new ReportExport.Input
        {
            Findings = LastFindings,
            Operations = Quarantine?.ListOperations() ?? Array.Empty<OperationState>(),
            AppVersion = typeof(AppServices).Assembly.GetName().Version?.ToString(3) ?? "0.1.0",
            RulePackVersion = Pack?.Pack.Version ?? "unverified",
            OsVersion = Environment.OSVersion.VersionString,
            Locale = L.Locale,
            TotalBytes = total,
            FreeBytes = free,
        });
    }

    /// <summary>
    /// Appends a signed, chained receipt for one finished operation. Returns null when
    /// there is no pack, nothing to record, or the receipt could not be written.
    /// </summary>
    public CleanupReceipt? RecordReceipt(OperationResult result, IReadOnlyList<Finding> findings)
    {
        if (Pack is null)
        {
            return null;
        }

        try
        {
            long? volumeBytes = null;
            var firstItem = result.Items.FirstOrDefault()?.Path;
            // The volume is taken from the first item's path only. When there are no items, or the
            // path has no root, the volume size stays null.
            var root = firstItem is null ? null : Path.GetPathRoot(firstItem);
            if (!string.IsNullOrEmpty(root))
            {
                try
                {
                    volumeBytes = new DriveInfo(root).TotalSize;
                }
                catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
                {
                    // Unresolvable volume: write null rather than guess.
                }
            }

            var input = ReceiptStore.InputFor(result, findings, Pack, PackTransparency, volumeBytes, "windows");
            if (input is null)
            {
                return null;
            }

            // A receipt is only remembered when Append succeeds. On one of the caught exceptions,
            // LastReceipt keeps its earlier value.
            LastReceipt = Receipts.Append(input);
            return LastReceipt;
        }
        catch (Exception ex) when (ex is ReceiptException or IOException or UnauthorizedAccessException
            or InvalidDataException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Free space on the system drive, sampled now and against on-disk history.</summary>
    public TalbeLio.Core.Forecast.StorageForecast ForecastSystemDrive()
    {
        var (total, free) = SystemDrive();
        // "C:\\" is used only when GetPathRoot returns null.
        var root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        // A total of zero comes from an unreadable system drive. In that case the forecast is
        // built from no samples, and the zero reading is not added to the history.
        return total <= 0
            ? TalbeLio.Core.Forecast.StorageForecaster.Forecast(Array.Empty<TalbeLio.Core.Forecast.FreeSpaceSample>())
            : FreeSpace.SampleAndForecast(root, free, total);
    }

    // ── Link ────────────────────────────────────────────────

    /// <summary>Remembered folders, or Pictures/Videos when none have ever been picked.</summary>
    public IReadOnlyList<string> LinkFolders
        => Settings.Current.LinkFolders
           ?? new[] { Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.MyVideos }
               .Select(f => Environment.GetFolderPath(f, Environment.SpecialFolderOption.DoNotVerify))
               .Where(p => !string.IsNullOrEmpty(p) && Directory.Exists(p))
               .ToList();

    public void SetLinkFolders(IEnumerable<string> folders)
    {
        // Folders are stored without case-insensitive duplicates. The first spelling of each one
        // is kept.
        Settings.Current.LinkFolders = folders.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        Settings.Save();
    }

    /// <summary>
    /// The quarantine store and the data directory are not user content and are kept out of the inventory.
    /// </summary>
    public IReadOnlyList<string> LinkExcludedRoots
        => new[] { Settings.Current.QuarantineRoot ?? AppPaths.DefaultQuarantineRoot, AppPaths.DataRoot };

    public LinkIdentityStore LinkIdentity { get; } = new(Path.Combine(AppPaths.DataRoot, "link"));
    public LinkPinStore LinkPins { get; } = new(Path.Combine(AppPaths.DataRoot, "link"));

    public Task<LinkInventory> BuildLinkInventoryAsync(IProgress<LinkInventoryProgress>? progress, CancellationToken ct)
        => Task.Run(
            () => new LinkInventoryBuilder(_fs).BuildAsync(LinkFolders, new LinkInventoryOptions
            {
                ExcludedRoots = LinkExcludedRoots,
            }, progress, ct),
            ct);

    private readonly PhysicalFileSystem _fs = new();
    public FreeSpaceHistory FreeSpace { get; } = new(Path.Combine(AppPaths.DataRoot, "free-space-history.json"));
    public ReceiptStore Receipts { get; } = new(Path.Combine(AppPaths.DataRoot, "receipts"));

    /// <summary>
    /// Persisted trusted transparency-log head.
    /// </summary>
    private readonly TrustedHeadStore _trustedHead = new(Path.Combine(AppPaths.DataRoot, "transparency-head.json"));

    /// <summary>Total and free bytes of the system drive, or zeros when it cannot be read.</summary>
    public (long Total, long Free) SystemDrive()
    {
        try
        {
            var d = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
            return (d.TotalSize, d.AvailableFreeSpace);
        }
        catch (IOException)
        {
            // Only IOException maps to zeros. Other exceptions from DriveInfo still reach the
            // caller.
            return (0, 0);
        }
    }

    /// <summary>
    /// Per-rule count and bytes, filled from the background scan and read for live display —
    /// hence <see cref="ConcurrentDictionary{TKey,TValue}"/>.
    /// </summary>
    public ConcurrentDictionary<string, (int Count, long Bytes)> LiveTally { get; }
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Approved roots of items added for review, keyed by file path. In-process only, never persisted.
    /// </summary>
    private readonly Dictionary<string, string> _manualRoots = new(StringComparer.OrdinalIgnoreCase);
}
