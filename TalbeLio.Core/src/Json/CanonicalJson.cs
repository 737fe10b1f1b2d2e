/*
 * Produces RFC 8785 canonical JSON from plain .NET values or from parsed JSON. Serialize walks
 * values through WriteValue, and the Canonicalize overloads walk JsonElement trees through
 * WriteElement. Both sort members by ordinal key and share WriteString for escapes and WriteNumber
 * for ECMAScript number form. Every refusal is a CanonicalJsonException with a short code such as
 * duplicate-key or lone-surrogate. Each call builds its own StringBuilder, so calls share no
 * state.
 */
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace TalbeLio.Core.Json;

/// <summary>
/// RFC 8785 (JCS) canonical JSON: members sorted by UTF-16 code units, ECMAScript number form,
/// minimal string escapes. Duplicate keys, non-finite numbers and lone surrogates are refused
/// with a <see cref="CanonicalJsonException"/>.
/// </summary>
public static class CanonicalJson
{
    /// <summary>Canonical text of a plain value: dictionaries with string keys, sequences,
    /// strings, booleans, numbers, null and <see cref="JsonElement"/>.</summary>
    public static string Serialize(object? value)
    {
        var sb = new StringBuilder();
        WriteValue(sb, value);
        return sb.ToString();
    }

    /// <summary>
    /// Duplicate and invalid keys are found during the walk, not up front.
    /// </summary>
    public static string Canonicalize(JsonElement element)
    {
        var sb = new StringBuilder();
        WriteElement(sb, element);
        return sb.ToString();
    }

    public static string Canonicalize(string json)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException e) { throw new CanonicalJsonException("bad-json", e.Message); }
        // The document is disposed once the text is built; only the string outlives it.
        using (doc) return Canonicalize(doc.RootElement);
    }

    /// <summary>
    /// JCS defines the canonical form as these UTF-8 bytes.
    /// </summary>
    public static byte[] CanonicalUtf8(JsonElement element) => Encoding.UTF8.GetBytes(Canonicalize(element));

    private static void WriteValue(StringBuilder sb, object? value)
    {
        // Case order matters: string and IDictionary must precede IEnumerable, which both also
        // implement.
        switch (value)
        {
            case null: sb.Append("null"); break;
            case string s: WriteString(sb, s); break;
            case bool b: sb.Append(b ? "true" : "false"); break;
            case JsonElement e: WriteElement(sb, e); break;
            case sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal:
                // Every numeric type goes through double, matching JCS's IEEE double numbers. For
                // example, the long 9007199254740993 is written as 9007199254740992.
                WriteNumber(sb, Convert.ToDouble(value, CultureInfo.InvariantCulture)); break;
            case IDictionary d:
                var members = new List<KeyValuePair<string, object?>>();
                foreach (DictionaryEntry entry in d)
                {
                    if (entry.Key is not string k) throw new CanonicalJsonException("unsupported-type", "object keys must be strings");
                    members.Add(new(k, entry.Value));
                }
                // Ordinal comparison orders by UTF-16 code units, so "Z" (0x5A) sorts before "a"
                // (0x61).
                members.Sort((x, y) => string.CompareOrdinal(x.Key, y.Key));
                sb.Append('{');
                for (int i = 0; i < members.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    WriteString(sb, members[i].Key);
                    sb.Append(':');
                    WriteValue(sb, members[i].Value);
                }
                sb.Append('}');
                break;
            // Any other sequence becomes an array, in its enumeration order.
            case IEnumerable items:
                sb.Append('[');
                bool first = true;
                foreach (var item in items)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteValue(sb, item);
                }
                sb.Append(']');
                break;
            default:
                // value is not null here, since null is matched first.
                throw new CanonicalJsonException("unsupported-type", $"cannot serialize {value.GetType().Name}");
        }
    }

    private static void WriteElement(StringBuilder sb, JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                var members = new List<(string Name, JsonElement Value)>();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var p in e.EnumerateObject())
                {
                    // JsonDocument keeps every duplicate member, so they are caught here.
                    var name = ReadName(p);
                    if (!seen.Add(name)) throw new CanonicalJsonException("duplicate-key", $"duplicate key \"{name}\"");
                    members.Add((name, p.Value));
                }
                // Same UTF-16 code-unit order as for dictionaries.
                members.Sort((x, y) => string.CompareOrdinal(x.Name, y.Name));
                sb.Append('{');
                for (int i = 0; i < members.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    WriteString(sb, members[i].Name);
                    sb.Append(':');
                    WriteElement(sb, members[i].Value);
                }
                sb.Append('}');
                break;
            case JsonValueKind.Array:
                sb.Append('[');
                int n = 0;
                foreach (var item in e.EnumerateArray())
                {
                    if (n++ > 0) sb.Append(',');
                    WriteElement(sb, item);
                }
                sb.Append(']');
                break;
            case JsonValueKind.String:
                string s;
                try { s = e.GetString()!; }
                catch (InvalidOperationException) { throw new CanonicalJsonException("lone-surrogate", "string holds invalid UTF-16"); }
                WriteString(sb, s);
                break;
            case JsonValueKind.Number:
                // Out-of-range literals such as 1e400 do not give a finite double.
                if (!e.TryGetDouble(out var d) || !double.IsFinite(d))
                    throw new CanonicalJsonException("non-finite-number", $"number {e.GetRawText()} is not finite");
                WriteNumber(sb, d);
                break;
            case JsonValueKind.True: sb.Append("true"); break;
            case JsonValueKind.False: sb.Append("false"); break;
            case JsonValueKind.Null: sb.Append("null"); break;
            // Reached by an Undefined element, such as a default JsonElement.
            default: throw new CanonicalJsonException("bad-json", "undefined JSON value");
        }
    }

    private static string ReadName(JsonProperty p)
    {
        try { return p.Name; }
        catch (InvalidOperationException) { throw new CanonicalJsonException("lone-surrogate", "key holds invalid UTF-16"); }
    }

    private static void WriteString(StringBuilder sb, string s)
    {
        sb.Append('"');
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // A valid surrogate pair is copied as is; non-ASCII text is never escaped.
            if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                sb.Append(c).Append(s[++i]);
                continue;
            }
            // The index is that of the unpaired surrogate inside the string.
            if (char.IsSurrogate(c)) throw new CanonicalJsonException("lone-surrogate", $"lone surrogate at index {i}");
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u00").Append(((int)c).ToString("x2", CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }

    /// <summary>ECMAScript Number.prototype.toString over the shortest round-trip digits.</summary>
    private static void WriteNumber(StringBuilder sb, double d)
    {
        if (!double.IsFinite(d)) throw new CanonicalJsonException("non-finite-number", "NaN and Infinity have no JSON form");
        // Both 0 and -0 compare equal to zero, so both are written as 0.
        if (d == 0) { sb.Append('0'); return; }
        if (d < 0) { sb.Append('-'); d = -d; }
        // "R" gives the shortest digits that round-trip, as mantissa[E exponent].
        string r = d.ToString("R", CultureInfo.InvariantCulture);
        int ePos = r.IndexOf('E');
        string mantissa = ePos < 0 ? r : r[..ePos];
        int exp = ePos < 0 ? 0 : int.Parse(r[(ePos + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        int dot = mantissa.IndexOf('.');
        string digits = dot < 0 ? mantissa : mantissa.Remove(dot, 1);
        // n: the value is 0.digits × 10^n, as in the ECMAScript algorithm.
        int n = (dot < 0 ? mantissa.Length : dot) + exp;
        // Counts leading zeros. For 0.001, "R" gives "0.001", so digits is "0001" and n is 1;
        // removing 3 zeros leaves n = -2.
        int lead = digits.Length - digits.TrimStart('0').Length;
        // Trims both ends: 100 leaves digits "1" with n = 3, and the dropped zeros are added back
        // below.
        digits = digits.Trim('0');
        n -= lead;
        int k = digits.Length;
        // Integer form up to 21 digits: 100 gives "1" plus "00".
        if (k <= n && n <= 21) sb.Append(digits).Append('0', n - k);
        else if (0 < n && n <= 21) sb.Append(digits, 0, n).Append('.').Append(digits, n, k - n);
        else if (-6 < n && n <= 0) sb.Append("0.").Append('0', -n).Append(digits);
        else
        {
            // Exponential form. 1E+21 gives n = 22, written as 1e+21; 1.5E-07 gives n = -6,
            // written as 1.5e-7.
            int e = n - 1;
            sb.Append(digits[0]);
            if (k > 1) sb.Append('.').Append(digits, 1, k - 1);
            sb.Append('e').Append(e < 0 ? '-' : '+').Append(Math.Abs(e).ToString(CultureInfo.InvariantCulture));
        }
    }
}
