/*
 * Checks a parsed receipt against a fixed schema by walking it with local checker functions that
 * all append messages to one shared error list. Obj checks that a value is an object, reports
 * missing required keys and unknown keys, then runs a callback holding the nested checks. Num, Pat
 * and Enum each check one property only when it is present. Nested objects are validated by
 * calling Obj again inside those callbacks, so a bad subtree does not stop checks on its siblings.
 * Patterns come from CleanupReceipts and the integer ceiling from Merkle.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using TalbeLio.Core.Transparency;

namespace TalbeLio.Core.Receipt;

/// <summary>
/// The receipt contract's JSON-Schema, carried natively: required and
/// optional properties, integer ranges, string shapes and enumerations.
/// Returns every violation found; an empty list means the receipt is valid.
/// </summary>
internal static class ReceiptSchema
{
    public static List<string> Validate(JsonElement r)
    {
        // Every helper appends here, prefixing the message with a path such as "rules[]" or "" for
        // the root, so the caller can see where each failure came from.
        var e = new List<string>();
        void Obj(JsonElement o, string at, string[] required,
            string[] optional, Action<JsonElement> inner = null)
        {
            // A non-object stops here, so its key checks and inner callback are skipped and this
            // one message stands for the whole subtree.
            if (o.ValueKind != JsonValueKind.Object) { e.Add(at + " must be object"); return; }
            foreach (var k in required) if (!o.TryGetProperty(k, out _)) e.Add(at + " missing " + k);
            foreach (var p in o.EnumerateObject())
                if (Array.IndexOf(required, p.Name) < 0 && Array.IndexOf(optional, p.Name) < 0)
                    e.Add(at + " unknown " + p.Name); // additionalProperties:false
            // Runs only after the key checks, on the same element.
            inner?.Invoke(o);
        }
        void Num(JsonElement o, string k, string at, long min = 0)
        {
            // Absence is not reported here: missing required keys are already reported by Obj, and
            // optional keys may be absent.
            if (!o.TryGetProperty(k, out var v)) return;
            // The accepted range is min through Merkle.MaxSafeInteger inclusive; for example, -3
            // with the default min of 0 fails, 12 passes, and 1e3 fails because its raw text
            // contains 'e'.
            if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt64(out var n) || n < min
                || n > Merkle.MaxSafeInteger
                // schema "integer" also rejects 5.0 while GetInt64 accepts it — a
                // cross-platform split the raw-text check closes from this side too
                || v.GetRawText().Contains('.') || v.GetRawText().Contains('e') || v.GetRawText().Contains('E'))
                e.Add(at + "." + k + " must be an integer");
        }
        void Pat(JsonElement o, string k, string at, Regex re, int max = int.MaxValue)
        {
            if (!o.TryGetProperty(k, out var v)) return;
            // The max bound limits length before matching; a non-string, an overlong string or a
            // pattern mismatch all give the same message.
            if (v.ValueKind != JsonValueKind.String || v.GetString().Length > max || !re.IsMatch(v.GetString()))
                e.Add(at + "." + k + " has a bad shape");
        }
        void Enum(JsonElement o, string k, string at, params string[] values)
        {
            if (!o.TryGetProperty(k, out var v)) return;
            // The comparison is exact and case-sensitive, so "Windows" is rejected for platform.
            if (v.ValueKind != JsonValueKind.String || Array.IndexOf(values, v.GetString()) < 0)
                e.Add(at + "." + k + " not allowed");
        }
        // Exactly two required integer keys and no optional ones; used for each riskMix entry.
        void Totals(JsonElement o, string at)
            { Obj(o, at, new[] { "items", "bytes" }, Array.Empty<string>(), x => { Num(x, "items", at); Num(x, "bytes", at); }); }
        // The same two-integer shape, used for the before and after storage snapshots.
        void Storage(JsonElement o, string at)
            { Obj(o, at, new[] { "freeBytes", "totalBytes" }, Array.Empty<string>(), x => { Num(x, "freeBytes", at); Num(x, "totalBytes", at); }); }
        // The root has fifteen required keys and three optional ones; any other key is reported as
        // unknown.
        Obj(r, "", new[] { "type", "schemaVersion", "receiptId", "seq", "prevHash", "createdAt",
            "platform", "engineVersion", "operation", "rulePack", "totals", "riskMix",
            "rules", "storage", "hash" },
            new[] { "itemCommitment", "device", "signature" }, o =>
        {
        Enum(o, "type", "", "safecleanup-receipt-v1");
        // Compared by raw text, so 1.0 or 1e0 fail even though they equal 1 numerically.
        if (o.TryGetProperty("schemaVersion", out var sv) && sv.GetRawText() != "1") e.Add("schemaVersion must be 1");
        Pat(o, "receiptId", "", CleanupReceipts.UuidRe()); Num(o, "seq", "");
        Pat(o, "prevHash", "", CleanupReceipts.Hex64Re()); Pat(o, "createdAt", "", CleanupReceipts.TimeRe());
        Enum(o, "platform", "", "windows", "android"); Pat(o, "engineVersion", "", CleanupReceipts.SemverRe(), 64);
        Pat(o, "hash", "", CleanupReceipts.Hex64Re()); Pat(o, "signature", "", CleanupReceipts.Sig86Re());
        // dependentRequired: signature without device is rejected, not
        // merely ignored — a receipt signed by a key that was never declared
        // would otherwise validate as if it were unsigned.
        if (o.TryGetProperty("signature", out _) && !o.TryGetProperty("device", out _))
            e.Add("signature requires device");
        // Each nested object is checked only if present; if it is absent, the root Obj has already
        // reported it as missing.
        if (o.TryGetProperty("operation", out var op)) Obj(op, "operation", new[] { "kind", "status", "startedAt", "finishedAt" },
            Array.Empty<string>(), x => { Enum(x, "kind", "operation", "cleanup", "restore");
                Enum(x, "status", "operation", "completed", "partial", "failed", "rolled-back");
                Pat(x, "startedAt", "operation", CleanupReceipts.TimeRe()); Pat(x, "finishedAt", "operation", CleanupReceipts.TimeRe()); });
        if (o.TryGetProperty("rulePack", out var rp)) Obj(rp, "rulePack", new[] { "packId", "version" },
            new[] { "packSha256", "transparency" }, x => { Pat(x, "packId", "rulePack", CleanupReceipts.IdentRe(), 128);
                Pat(x, "version", "rulePack", CleanupReceipts.SemverRe(), 64);
                Pat(x, "packSha256", "rulePack", CleanupReceipts.Hex64Re());
                // transparency is optional inside rulePack, but once it appears all four of its
                // keys are required.
                if (x.TryGetProperty("transparency", out var t)) Obj(t, "transparency", new[] { "logId", "leafIndex", "treeSize", "rootHash" }, Array.Empty<string>(), y =>
                    { Pat(y, "logId", "transparency", CleanupReceipts.IdentRe(), 128); Num(y, "leafIndex", "transparency"); Num(y, "treeSize", "transparency");
                      Pat(y, "rootHash", "transparency", CleanupReceipts.Hex64Re()); });
            });
        if (o.TryGetProperty("totals", out var totals)) Obj(totals, "totals", new[] { "items", "bytes", "skipped" },
            Array.Empty<string>(), x => { Num(x, "items", "totals"); Num(x, "bytes", "totals"); Num(x, "skipped", "totals"); });
        if (o.TryGetProperty("riskMix", out var rm)) Obj(rm, "riskMix", new[] { "safe", "review", "caution" },
            Array.Empty<string>(), x =>
        {
            foreach (var k in new[] { "safe", "review", "caution" })
                if (x.TryGetProperty(k, out var kv)) Totals(kv, "riskMix." + k);
        });
        // An array longer than 1000 is rejected as a whole, without any element being checked.
        if (o.TryGetProperty("rules", out var rules))
        { if (rules.ValueKind != JsonValueKind.Array || rules.GetArrayLength() > 1000) e.Add("rules must be an array (≤ 1000)");
          else foreach (var rule in rules.EnumerateArray()) Obj(rule, "rules[]", new[] { "ruleId", "risk", "items", "bytes" }, Array.Empty<string>(), x =>
            { Pat(x, "ruleId", "rules[]", CleanupReceipts.IdentRe(), 128); Enum(x, "risk", "rules[]", "safe", "review", "caution"); Num(x, "items", "rules[]"); Num(x, "bytes", "rules[]"); });
        }
        // storage has two accepted shapes, chosen by measurement. "measured" requires before,
        // after and freeDeltaBytes. Anything else, including a missing or non-string measurement,
        // falls to the second shape, which allows only measurement and requires it to be
        // "not-measured". freeDeltaBytes alone may be negative, down to the negated ceiling.
        if (o.TryGetProperty("storage", out var st)) { if (st.ValueKind == JsonValueKind.Object && st.TryGetProperty("measurement", out var m)
                && m.ValueKind == JsonValueKind.String && m.GetString() == "measured")
                        Obj(st, "storage", new[] { "measurement", "before", "after", "freeDeltaBytes" }, Array.Empty<string>(), x =>
                    { if (x.TryGetProperty("before", out var b)) Storage(b, "storage.before"); if (x.TryGetProperty("after", out var af)) Storage(af, "storage.after"); Num(x, "freeDeltaBytes", "storage", -Merkle.MaxSafeInteger); });
                    else Obj(st, "storage", new[] { "measurement" }, Array.Empty<string>(), x => Enum(x, "measurement", "storage", "not-measured"));
        }
        if (o.TryGetProperty("itemCommitment", out var ic)) Obj(ic, "itemCommitment", new[] { "scheme", "count", "root", "keyId" }, Array.Empty<string>(),
            x => { Enum(x, "scheme", "itemCommitment", "hmac-sha256-merkle-v1"); Num(x, "count", "itemCommitment"); Pat(x, "root", "itemCommitment", CleanupReceipts.Hex64Re()); Pat(x, "keyId", "itemCommitment", CleanupReceipts.Hex16Re()); });
        // device may hold only publicKey; the signature rule above depends on its presence.
        if (o.TryGetProperty("device", out var dv)) Obj(dv, "device", new[] { "publicKey" }, Array.Empty<string>(), x => Pat(x, "publicKey", "device", CleanupReceipts.Key43Re()));
        });
        // An empty list means valid. Messages come out in traversal order, and the same path may
        // appear more than once.
        return e;
    }
}
