using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TalbeLio.Engine.Updates;

// Everything here is PURE: bytes in, typed values out. No process, no env, no clock.

public sealed record WingetUpgrade(string Name, string Id, string InstalledVersion, string AvailableVersion, string? Source)
{
    /// <summary>True when a column boundary (from non-ASCII titles) cut the id short.</summary>
    public bool IdTruncated => Id.EndsWith('…');

    /// <summary>Listed in a later table: winget upgrades it only when it is targeted explicitly.</summary>
    public bool RequiresExplicit { get; init; }

    /// <summary>The id appears in the pin list.</summary>
    public bool Pinned { get; init; }

    /// <summary>
    /// A truncated, pinned or malformed id is never offered for selection, because Upgrade would
    /// target a package other than the one shown or reject the id.
    /// </summary>
    public bool Selectable => !IdTruncated && !Pinned && WingetCommands.IsValidId(Id);
}

public static partial class WingetOutputParser
{
    /// <summary>Source names winget itself prints - the reliable anchor between the version columns and the tag.</summary>
    public static readonly IReadOnlySet<string> DefaultSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "winget", "msstore", "winget-font",
    };

    /// <summary>One table row: the name, the id, and every whitespace-separated cell after the id.</summary>
    public sealed record TableRow(string Name, string Id, IReadOnlyList<string> Rest);

    /// <summary>
    /// Matches CSI escape sequences such as colours and cursor moves, which would otherwise count
    /// toward column widths.
    /// </summary>
    [GeneratedRegex(@"\x1B\[[0-9;?]*[ -/]*[@-~]")]
    private static partial Regex Ansi();

    [GeneratedRegex(@"^\s*-{8,}\s*$")]
    private static partial Regex DashLine();

    [GeneratedRegex(@"(\d{1,3})\s?%")]
    private static partial Regex Percent();

    [GeneratedRegex(@"([\d.,]+)\s*([KMGT]?B)\s*/\s*([\d.,]+)\s*([KMGT]?B)", RegexOptions.IgnoreCase)]
    private static partial Regex Transfer();

    /// <summary>ANSI stripped, carriage-return progress resolved to its final frame, and spinner and progress-bar lines removed. Every other line is returned; the caller decides what is a header.</summary>
    public static List<string> CleanLines(string output)
    {
        var lines = new List<string>();
        foreach (var raw in output.Replace("\r\n", "\n").Split('\n'))
        {
            var line = Ansi().Replace(raw, string.Empty);

            // No-progress can still batch `frame\rframe` on one line: keep each FINAL frame.
            var cursorReturn = line.LastIndexOf('\r');
            // Only the text after the last carriage return is kept; for example "10%\r55%\r90%"
            // becomes "90%".
            if (cursorReturn >= 0) line = line[(cursorReturn + 1)..];

            line = line.TrimEnd();
            var t = line.Trim();

            // The `\ - | /` spinner and block-glyph progress bars are never headers,
            // never titles, never rows.
            if (t is "-" or @"\" or "|" or "/") continue;
            // Progress bars start with a block glyph, and dropping them keeps a bar line from
            // being read as a table header or row.
            if (t.Length > 0 && t[0] is '█' or '▒') continue;

            lines.Add(line);
        }
        return lines;
    }

    /// <summary>Every table under a dashed separator, its rows cut at the display column where the header's second label starts.</summary>
    public static List<List<TableRow>> ParseTables(string output)
    {
        var lines = CleanLines(output);
        var tables = new List<List<TableRow>>();

        // Starting at 1 guarantees there is at least one line above the separator that could be a
        // header.
        for (var i = 1; i < lines.Count; i++)
        {
            if (!DashLine().IsMatch(lines[i])) continue;

            // The header is the last non-blank line above the separator.
            var header = i - 1;
            while (header >= 0 && lines[header].Trim().Length == 0) header--;
            if (header < 0) continue;

            // The id column starts where the second header label starts.
            var idCell = SecondLabelCell(lines[header]);
            // A header with a single label gives no id boundary, so that separator is skipped.
            if (idCell < 0) continue;

            var rows = new List<TableRow>();
            for (var r = i + 1; r < lines.Count; r++)
            {
                var line = lines[r];

                // A blank line or another separator ends the table.
                if (line.Trim().Length == 0 || DashLine().IsMatch(line)) break;

                var row = ParseRow(line, idCell);
                // The first line that does not fit the column layout ends the table, so footer
                // text is never read as a row.
                if (row is null) break;
                rows.Add(row);
            }
            // An empty table is still added, so the index of a later table, which marks
            // explicit-only upgrades, stays correct.
            tables.Add(rows);
        }
        return tables;
    }

    /// <summary>Display column where the header's second label starts, or -1 when there is none.</summary>
    internal static int SecondLabelCell(string header)
    {
        var column = 0;
        var leftLabel = false;
        var afterLabel = false;

        foreach (var rune in header.EnumerateRunes())
        {
            var space = Rune.IsWhiteSpace(rune);

            // State machine: skip leading space, pass the first label, note the gap, then return
            // the column of the first non-space after it. Multi-word first labels are not handled,
            // so "Package Name  Id" returns the column of "Name".
            if (!leftLabel) { if (!space) leftLabel = true; }
            else if (space) afterLabel = true;
            else if (afterLabel) return column;

            // Width is counted in terminal cells, so a CJK title of three glyphs occupies six
            // columns.
            column += Width(rune);
        }
        return -1;
    }

    static TableRow? ParseRow(string line, int idCell)
    {
        var column = 0;
        var i = 0;
        var runes = line.EnumerateRunes().ToList();
        var charIndex = 0;

        // Columns (not runes) are the unit winget aligns by - advance to the id column's start.
        while (i < runes.Count && column < idCell)
        {
            column += Width(runes[i]);
            // Counts UTF-16 code units, which is the unit that string slicing needs.
            charIndex += runes[i].Utf16SequenceLength;
            i++;
        }

        // Overshooting idCell means a wide glyph straddles the boundary, so the row cannot be
        // aligned and is rejected.
        if (column != idCell || i >= runes.Count) return null;   // cut INSIDE a wide glyph
        if (Rune.IsWhiteSpace(runes[i])) return null;            // empty id column: not a row
        // A non-space just before the id column means the name ran into it, so the split point is
        // unreliable.
        if (i > 0 && !Rune.IsWhiteSpace(runes[i - 1])) return null;

        var name = line[..charIndex].Trim();
        if (name.Length == 0) return null;

        var tokens = line[charIndex..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The id plus at least one further cell is needed; ParseUpgrades then requires two version
        // cells.
        if (tokens.Length < 2) return null;

        return new TableRow(name, tokens[0], tokens[1..]);
    }

    /// <summary>Terminal cell width - the columns winget's padding is computed in. Combining, enclosing and format runes take 0; East-Asian wide/fullwidth and emoji 2; everything else 1.</summary>
    public static int Width(Rune r)
    {
        var cp = r.Value;

        var category = Rune.GetUnicodeCategory(r);
        // Zero-width runes add no columns, so a name with combining accents stays aligned with the
        // id column.
        if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark or UnicodeCategory.Format)
            return 0;   // combining marks, zero-width joiners and spaces, soft hyphen

        var wide = cp is
            >= 0x1100 and <= 0x115F or   // Hangul Jamo
            >= 0x2E80 and <= 0x303E or   // CJK radicals, kangxi, CJK punctuation (U+3000-U+303E)
            >= 0x3041 and <= 0x33FF or   // kana, compatibility
            >= 0x3400 and <= 0x4DBF or   // CJK ext-A
            >= 0x4E00 and <= 0x9FFF or   // CJK unified
            >= 0xA000 and <= 0xA4CF or   // Yi
            >= 0xAC00 and <= 0xD7A3 or   // Hangul syllables
            >= 0xF900 and <= 0xFAFF or   // compatibility ideographs
            >= 0xFE30 and <= 0xFE4F or   // CJK compatibility forms
            >= 0xFF00 and <= 0xFF60 or   // fullwidth forms
            >= 0xFFE0 and <= 0xFFE6 or
            >= 0x1F300 and <= 0x1F64F or // emoji
            >= 0x1F900 and <= 0x1F9FF or
            >= 0x20000 and <= 0x3FFFD;

        return wide ? 2 : 1;
    }

    /// <summary>Upgrade rows from every table; rows of a later table need explicit targeting. A trailing known source name is split off as the source; of the rest, the last cell is the available version and everything before it the installed one.</summary>
    public static IReadOnlyList<WingetUpgrade> ParseUpgrades(string output, IReadOnlySet<string>? knownSources = null, IReadOnlySet<string>? pinnedIds = null)
    {
        var sources = knownSources ?? DefaultSources;
        var upgrades = new List<WingetUpgrade>();
        var tables = ParseTables(output);

        for (var t = 0; t < tables.Count; t++)
        {
            foreach (var row in tables[t])
            {
                var cells = row.Rest.ToList();

                string? source = null;
                // A source is only split off when three or more cells remain, so two version cells
                // survive it; for example "1.0 2.0 winget" gives source "winget".
                if (cells.Count >= 3 && sources.Contains(cells[^1]))
                {
                    source = cells[^1];
                    cells.RemoveAt(cells.Count - 1);
                }

                if (cells.Count < 2) continue;

                var available = cells[^1];
                // An installed version may span several cells, for example "< 1.2" from
                // --include-unknown; these are joined back with single spaces.
                var installed = string.Join(' ', cells.Take(cells.Count - 1));
                var pinned = pinnedIds?.Contains(row.Id) ?? false;
                // Rows from any table after the first can only be upgraded by targeting their id
                // explicitly.
                upgrades.Add(new WingetUpgrade(row.Name, row.Id, installed, available, source) { RequiresExplicit = t > 0, Pinned = pinned });
            }
        }
        return upgrades;
    }

    /// <summary>The valid ids of every row of the pin list.</summary>
    public static IReadOnlySet<string> ParsePinnedIds(string output)
        => ParseTables(output)
            .SelectMany(t => t)
            .Select(r => r.Id)
            .Where(WingetCommands.IsValidId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Progress of one frame as 0..1: a "done / total" byte transfer first, else a percentage; null when the frame carries neither.</summary>
    public static double? ParseProgress(string frame)
    {
        var text = Ansi().Replace(frame, string.Empty);

        var transfer = Transfer().Match(text);
        // A byte transfer takes priority over a percentage because the frame may show both; "5 MB
        // / 20 MB" gives 0.25.
        if (transfer.Success
            && TryBytes(transfer.Groups[1].Value, transfer.Groups[2].Value, out var done)
            && TryBytes(transfer.Groups[3].Value, transfer.Groups[4].Value, out var total)
            && total > 0)
            return Math.Clamp(done / total, 0, 1);

        var percent = Percent().Match(text);
        // NumberStyles.None accepts digits only, and values above 100 are rejected rather than
        // clamped.
        if (percent.Success && int.TryParse(percent.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value <= 100)
            return value / 100.0;

        return null;
    }

    static bool TryBytes(string number, string unit, out double bytes)
    {
        bytes = 0;
        // A comma is read as a decimal point, so "1,5 GB" is 1.5e9; this means a thousands
        // separator such as "1,234" parses as 1.234.
        if (!double.TryParse(number.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return false;

        // Scales are decimal powers of 1000; a plain "B" falls through to 1.
        var scale = char.ToUpperInvariant(unit[0]) switch
        {
            'K' => 1e3,
            'M' => 1e6,
            'G' => 1e9,
            'T' => 1e12,
            _ => 1d,
        };
        bytes = value * scale;
        return true;
    }
}

/// <summary>Argument construction - the ONLY place a process command line is assembled. Values are validated, never escaped-and-hoped.</summary>
public static partial class WingetCommands
{
    /// <summary>Letters, digits and <c>. _ + -</c> only, starting with a letter or digit, at most 128 characters - nothing the argument builder could let through as something else.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._+\-]{0,127}\z")]
    private static partial Regex IdPattern();

    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._\-]{0,63}\z")]
    private static partial Regex SourcePattern();

    /// <summary>
    /// The pattern allows dots, so ".." is rejected separately to block path-like ids.
    /// </summary>
    public static bool IsValidId(string? id) => id is not null && IdPattern().IsMatch(id) && !id.Contains("..", StringComparison.Ordinal);
    public static bool IsValidSource(string? source) => source is not null && SourcePattern().IsMatch(source);

    /// <summary>`--include-unknown` also lists packages whose installed version winget cannot determine.</summary>
    public static IReadOnlyList<string> ListUpgrades()
        => ["upgrade", "--include-unknown", "--accept-source-agreements", "--disable-interactivity"];

    /// <summary>The pin list, so held packages can be marked as such.</summary>
    public static IReadOnlyList<string> ListPins()
        => ["pin", "list", "--accept-source-agreements", "--disable-interactivity"];

    public static IReadOnlyList<string> Upgrade(string id, string? source)
    {
        if (!IsValidId(id)) throw new ArgumentException("invalid winget id", nameof(id));
        // The id is validated before it is placed in the list, and --exact stops winget from
        // matching a different package by substring.
        List<string> argv = ["upgrade", "--id", id, "--exact", "--silent", "--accept-source-agreements", "--disable-interactivity"];

        if (source is not null)
        {
            if (!IsValidSource(source)) throw new ArgumentException("invalid winget source", nameof(source));
            argv.Add("--source");
            argv.Add(source);
        }
        return argv;
    }

    /// <summary>
    /// The code is read as unsigned so that HRESULT-style literals such as 0x8A150014 can match the
    /// negative exit code that is returned; any unlisted code maps to "failed".
    /// </summary>
    public static string ExplainExitCode(int code) => unchecked((uint)code) switch
    {
        0x00000000 => "ok",
        0x800704C7 => "cancelled",
        0x8A150014 => "notFound",
        0x8A15002B => "notApplicable",
        0x8A150101 => "inUse",
        _ => "failed",
    };
}
