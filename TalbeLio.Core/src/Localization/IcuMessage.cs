/*
 * Renders ICU-style message patterns to text and chooses plural categories for a few languages.
 * Format starts Render at the top of the pattern. Render copies literal text, turns each '' into a
 * quote, swaps # for the current plural count, and hands each opening brace to RenderArgument.
 * RenderArgument reads the argument's name and kind, collects its branches, picks one, and renders
 * that branch with a fresh Render call. All steps share one StringBuilder and pass the pattern
 * index by ref, so each step resumes where the last one stopped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TalbeLio.Core.Localization;

/// <summary>
/// A small ICU MessageFormat renderer. Supports literal text (with <c>#</c>
/// inside plurals), <c>''</c> escapes, <c>{name}</c>,
/// <c>{name, select, a {...} other {...}}</c> and
/// <c>{name, plural, =0 {...} one {...} other {...}}</c>.
/// Exact matches (<c>=0</c>) are tested before plural categories; nested
/// arguments see the outer <c>#</c>.
/// </summary>
public static class IcuMessage
{
    public static string Format(
        string pattern,
        string locale,
        IReadOnlyDictionary<string, object?>? args = null)
    {
        var sb = new StringBuilder();
        var i = 0;
        // A null args becomes an empty dictionary, so every simple {name} is written back out
        // literally.
        Render(pattern, ref i, sb, locale, args ?? new Dictionary<string, object?>(), null, false);
        return sb.ToString();
    }

    /// <summary>Plural category for a locale and count (ICU keys: zero/one/two/few/many/other).</summary>
    public static string PluralCategory(string locale, double n)
    {
        // Only the language part counts: "pt-BR" and "pt_BR" both become "pt".
        var language = locale.Split('-', '_')[0].ToLowerInvariant();
        var integer = Math.Floor(n) == n;
        // The fractional part is dropped, so in French 1.5 gives absInt 1 and therefore "one".
        var absInt = (long)Math.Floor(Math.Abs(n));
        switch (language)
        {
            case "ko" or "ja" or "zh" or "id" or "vi":
                return "other"; // no plural forms
            case "fr" or "pt":
                if (absInt is 0 or 1)
                {
                    return "one";
                }
                // Example: 2,000,000 is "many"; 0 and 1 were already caught above, so 0 never
                // reaches the zero test here.
                return integer && absInt != 0 && absInt % 1_000_000 == 0 ? "many" : "other";
            case "ru":
                if (!integer)
                {
                    return "other";
                }
                // Example: 21 gives "one" (21 % 10 is 1 and 21 % 100 is 21), while 11 falls
                // through.
                if (absInt % 10 == 1 && absInt % 100 != 11)
                {
                    return "one";
                }
                // Example: 22 gives "few", but 12 gives "many" because 12 % 100 is in the 12–14
                // range.
                if (absInt % 10 is >= 2 and <= 4 && (absInt % 100 < 12 || absInt % 100 > 14))
                {
                    return "few";
                }
                return "many";
            default:
                if (language == "es" && integer && absInt != 0 && absInt % 1_000_000 == 0)
                {
                    return "many";
                }
                // Any integer 1 gives "one"; 1.5 and 0 give "other".
                return integer && absInt == 1 ? "one" : "other";
        }
    }

    private static void Render(
        string p,
        ref int i,
        StringBuilder sb,
        string locale,
        IReadOnlyDictionary<string, object?> args,
        double? hashValue,
        bool stopAtBrace)
    {
        while (i < p.Length)
        {
            var c = p[i];
            if (c == '}' && stopAtBrace)
            {
                return;
            }
            if (c == '\'' && i + 1 < p.Length && p[i + 1] == '\'')
            {
                sb.Append('\'');
                i += 2;
            }
            else if (c == '#' && hashValue != null)
            {
                // The count is formatted with the locale's number culture, so the decimal
                // separator follows the locale.
                sb.Append(hashValue.Value.ToString(CultureInfo.GetCultureInfo(SafeCulture(locale))));
                i += 1;
            }
            else if (c == '{')
            {
                i += 1;
                // i is already past the brace, and RenderArgument moves i past the argument's
                // closing brace.
                RenderArgument(p, ref i, sb, locale, args, hashValue);
            }
            else
            {
                sb.Append(c);
                i += 1;
            }
        }
    }

    private static void RenderArgument(
        string p,
        ref int i,
        StringBuilder sb,
        string locale,
        IReadOnlyDictionary<string, object?> args,
        double? hashValue)
    {
        var argStart = i;
        while (i < p.Length && p[i] != '}' && p[i] != ',')
        {
            i++;
        }
        var name = p[argStart..i].Trim();
        if (i >= p.Length)
        {
            // An unclosed argument writes nothing, and i is left at the end of the pattern, so
            // rendering stops.
            return;
        }
        if (p[i] == '}')
        {
            i += 1;
            // Example: with an empty args, "{n}" writes "{n}" back out.
            sb.Append(args.TryGetValue(name, out var value)
                ? Convert.ToString(value, CultureInfo.GetCultureInfo(SafeCulture(locale)))
                : "{" + name + "}");
            return;
        }
        i += 1; // skip ','
        var kindStart = i;
        while (i < p.Length && p[i] != ',' && p[i] != '}')
        {
            i++;
        }
        var kind = p[kindStart..i].Trim();
        // The form "{name, kind}" has no branches: it writes the value with the invariant culture,
        // or writes nothing if the value is missing.
        if (i < p.Length && p[i] == '}')
        {
            i += 1;
            sb.Append(args.TryGetValue(name, out var value)
                ? Convert.ToString(value, CultureInfo.InvariantCulture)
                : string.Empty);
            return;
        }
        i += 1;
        // A missing or null value counts as 0 for plural selection; a select's value is never a number.
        var number = kind is "plural" or "selectordinal" && args.TryGetValue(name, out var numberValue) && numberValue != null
            ? Convert.ToDouble(numberValue, CultureInfo.InvariantCulture)
            : 0;
        // Only the select path uses this value; plural selection uses the number instead.
        var exact = args.TryGetValue(name, out var selectValue)
            ? Convert.ToString(selectValue, CultureInfo.InvariantCulture)
            : null;
        var branches = new Dictionary<string, string>(StringComparer.Ordinal);
        while (i < p.Length)
        {
            SkipWhitespace(ref i);
            if (i >= p.Length || p[i] == '}')
            {
                if (i < p.Length)
                {
                    i += 1;
                }
                break;
            }
            var keyStart = i;
            while (i < p.Length && !char.IsWhiteSpace(p[i]) && p[i] != '{')
            {
                i++;
            }
            // The key runs up to whitespace or '{', so "=0{...}" and "one {...}" both parse. If a
            // key repeats, the later branch wins.
            var key = p[keyStart..i];
            SkipWhitespace(ref i);
            if (i >= p.Length || p[i] != '{')
            {
                break;
            }
            i += 1;
            // Depth counting keeps nested arguments inside one branch's text; the closing brace
            // itself is left out by the slice below.
            var depth = 1;
            var valueStart = i;
            while (i < p.Length && depth > 0)
            {
                if (p[i] == '{')
                {
                    depth++;
                }
                else if (p[i] == '}')
                {
                    depth--;
                }
                i += 1;
            }
            branches[key] = p[valueStart..(i - 1)];
        }
        // A select keeps the outer #, so its branches still show the enclosing plural's count; a
        // plural sets its own.
        var innerHash = hashValue;
        string? branch;
        if (kind == "plural" || kind == "selectordinal")
        {
            innerHash = number;
            // Example: a count of 0 looks up "=0" first, and a count of 1.5 looks up "=1.5".
            var exactKey = "=" + number.ToString(CultureInfo.InvariantCulture);
            if (!branches.TryGetValue(exactKey, out branch)
                && !branches.TryGetValue(PluralCategory(locale, number), out branch))
            {
                branches.TryGetValue("other", out branch);
            }
        }
        else if (exact == null || !branches.TryGetValue(exact, out branch))
        {
            branches.TryGetValue("other", out branch);
        }
        if (branch == null)
        {
            // With no matching key and no "other" branch, the argument writes nothing.
            return;
        }
        var inner = 0;
        // The branch is a separate string rendered from index 0, so nested arguments and # inside
        // it are handled again.
        Render(branch, ref inner, sb, locale, args, innerHash, false);

        void SkipWhitespace(ref int i)
        {
            while (i < p.Length && char.IsWhiteSpace(p[i]))
            {
                i++;
            }
        }
    }

    private static string SafeCulture(string locale)
    {
        try
        {
            // Unknown locales fall back to the name returned in the catch, so the later
            // GetCultureInfo calls don't throw on them.
            return CultureInfo.GetCultureInfo(locale).Name;
        }
        catch (CultureNotFoundException)
        {
            return string.Empty; // invariant
        }
    }
}
