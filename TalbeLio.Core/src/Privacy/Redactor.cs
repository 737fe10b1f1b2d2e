using System.Text.RegularExpressions;
using TalbeLio.Core.Model;

namespace TalbeLio.Core.Privacy;

/// <summary>
/// The privacy policy applied the way it is specified to be:
/// well-known system roots first, most specific first, then any remaining
/// user-profile root, then the secret and identifier shapes, then the user
/// name. Order matters.
/// </summary>
public sealed partial class Redactor
{
    private readonly List<(string Prefix, string Replacement)> _prefixes = [];
    private readonly List<string> _names = [];

    public Redactor(IReadOnlyDictionary<string, string>? knownRoots = null,
                    IEnumerable<string>? userNames = null)
    {
        // Empty prefixes are skipped because string.Replace throws on an empty search string. A
        // trailing separator is trimmed so a root matches with or without one, and the path's own
        // separator survives the replacement.
        foreach (var (prefix, replacement) in knownRoots ?? new Dictionary<string, string>())
            if (!string.IsNullOrEmpty(prefix)) _prefixes.Add((prefix.TrimEnd('\\', '/'), replacement));
        // System roots before every other replacement, then LONGEST prefix
        // first, because the two interact: a ProgramData root that has
        // already become <user>\… would no longer match its own prefix, and
        // in-place replacement would otherwise be order-dependent
        _prefixes.Sort((x, y) => y.Prefix.Length.CompareTo(x.Prefix.Length));
        foreach (var name in userNames ?? [])
            if (name.Length >= 2) _names.Add(name);
    }

    // The patterns are the policy file's, kept in one place so they cannot
    // drift by accident. [GeneratedRegex] rather than a runtime-compiled
    // field: the patterns are translated into source at build time, so a
    // regex that cannot compile fails the build that introduced it.
    [GeneratedRegex(@"(?i)\b([A-Z]:\\Users\\)[^\\/:*?""<>|\r\n]+")]
    private static partial Regex WindowsUserDir();
    [GeneratedRegex(@"(/(?:home|Users)/)[^/\s]+")]
    private static partial Regex PosixUserDir();
    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")]
    private static partial Regex Email();
    [GeneratedRegex(@"\bS-1-5-21-\d+-\d+-\d+(-\d+)?\b")]
    private static partial Regex Sid();
    [GeneratedRegex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b")]
    private static partial Regex Ipv4();
    // Every assignment shape the policy names, including the space separator
    // of REPL history — `password abc123`, `pwd 'x'`. The key must be followed
    // by a separator, so a folder named `secret-volume` is left alone.
    [GeneratedRegex(@"(?i)\b(bearer|token|password|passwd|pwd|secret|api[_-]?key|access[_-]?key|authorization)\b(\s*[:=]\s*|\s+)(""[^""]*""|'[^']*'|[^\s,;&]+)")]
    private static partial Regex Secret();
    [GeneratedRegex(@"\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+")]
    private static partial Regex Jwt();
    // Last, because the others are cheaper and usually sufficient. The class
    // is [A-Za-z0-9+/], without the underscore, so underscore-joined
    // directory names are not mistaken for secrets
    [GeneratedRegex(@"\b[A-Fa-f0-9]{32,}\b|\b[A-Za-z0-9+/]{40,}={0,2}")]
    private static partial Regex LongSecretLike();

    public string RedactText(string text)
    {
        // Null becomes an empty string; an empty string is returned as is.
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        // System-known roots first, most specific first
        var output = text;
        foreach (var (prefix, replacement) in _prefixes)
            output = ReplaceIgnoreCase(output, prefix, replacement);
        // Then the generic shapes
        output = WindowsUserDir().Replace(output, "$1<user>");
        output = PosixUserDir().Replace(output, "$1<user>");
        // JWTs go before Secret and LongSecretLike so the whole token becomes one marker rather
        // than fragments. "bearer eyJ…" ends as "bearer <redacted>".
        output = Jwt().Replace(output, "<token>");
        // Only the value is replaced; the key and separator stay, e.g. "password=abc" becomes
        // "password=<redacted>".
        output = Secret().Replace(output, m => m.Groups[1].Value + m.Groups[2].Value + "<redacted>");
        output = Email().Replace(output, "<email>");
        output = Sid().Replace(output, "<sid>");
        output = Ipv4().Replace(output, "<ip>");
        output = LongSecretLike().Replace(output, "<redacted>");
        // Then the user name itself
        foreach (var name in _names) output = ReplaceIgnoreCase(output, name, "<user>");
        return output;
    }

    /// <summary>
    /// Paths in a report keep their redacted directory and a short extension,
    /// but not their file name unless it is asked to be kept.
    /// </summary>
    public string RedactPath(string path, bool keepFileName = false)
    {
        var redacted = RedactText(path);
        if (keepFileName) return redacted;
        var i = Math.Max(redacted.LastIndexOf('\\'), redacted.LastIndexOf('/'));
        if (i < 0) return "<file>";
        var name = redacted[(i + 1)..];
        var dot = name.LastIndexOf('.');
        // The dot must not be the first character, so ".bashrc" keeps no extension. The extension,
        // dot included, must be at most 8 characters: "a.docx" keeps ".docx", "a.backup-old" keeps
        // nothing.
        var ext = dot > 0 && name.Length - dot <= 8 ? name[dot..] : string.Empty;
        return redacted[..(i + 1)] + "<file>" + ext;
    }

    /// <summary>
    /// A copy of a report for sharing, marked as redacted: the findings keep
    /// their rule id, risk, count and bytes, because a support conversation
    /// needs to know which rule produced the space.
    /// </summary>
    public static Report RedactReport(Report report) => new()
    {
        SchemaVersion = report.SchemaVersion,
        ReportId = report.ReportId,
        CreatedAt = report.CreatedAt,
        Client = report.Client,
        Redacted = true,
        Storage = report.Storage,
        Findings = report.Findings
            .Select(f => new ReportFinding { RuleId = f.RuleId, Risk = f.Risk,
                                             Count = f.Count, Bytes = f.Bytes }).ToList(),
        Operations = report.Operations,
        Performance = report.Performance,
    };

    /// <summary>
    /// Ordinal comparison, so matching does not vary with the current culture.
    /// </summary>
    private static string ReplaceIgnoreCase(string s, string find, string replacement)
        => s.Replace(find, replacement, StringComparison.OrdinalIgnoreCase);
}
