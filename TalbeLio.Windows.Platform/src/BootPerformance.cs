/*
 * Reads recent boot performance events from the Diagnostics-Performance operational log and turns
 * each into a BootRecord holding a timestamp and three timing values. ReadRecent parses each
 * event's XML, collects its Data elements by their Name attribute, and reads the timings with the
 * invariant culture. Missing or unparsable values become NaN, and a missing timestamp becomes
 * DateTimeOffset.MinValue.
 */
using System.Diagnostics.Eventing.Reader;
using System.Globalization;

namespace TalbeLio.Windows.Platform;

public sealed record BootRecord(DateTimeOffset When, double BootMs, double MainPathMs, double PostBootMs);

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class BootPerformance
{
    private const string LogName = "Microsoft-Windows-Diagnostics-Performance/Operational";

    /// <summary>
    /// A max of zero or less reads no event at all, because the count check fails before the first
    /// ReadEvent call.
    /// </summary>
    public static IReadOnlyList<BootRecord> ReadRecent(int max = 20)
    {
        var records = new List<BootRecord>();
        try
        {
            // Event 100 is the boot performance event; ReverseDirection reads newest first, so the
            // first max events are the most recent. The count is checked before the next read, so
            // no event is read that is not used and disposed.
            const string query = "*[System[(EventID=100)]]";
            using var reader = new EventLogReader(new EventLogQuery(LogName, PathType.LogName, query)
            {
                ReverseDirection = true,
            });
            for (EventRecord? evt; records.Count < max && (evt = reader.ReadEvent()) is not null;)
            {
                using (evt)
                {
                    var xml = evt.ToXml();
                    // Matching on LocalName ignores the event XML namespace, and a Data element
                    // without a Name attribute is keyed by the empty string.
                    var data = System.Xml.Linq.XDocument.Parse(xml).Descendants()
                        .Where(e => e.Name.LocalName == "Data")
                        .ToDictionary(e => (string?)e.Attribute("Name") ?? "", e => e.Value);
                    // Get yields NaN when the key is absent or the text does not parse, so
                    // "1234.5" gives 1234.5 whatever the current culture's decimal separator is.
                    double Get(string k) => data.TryGetValue(k, out var v)
                        && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                        ? d
                        : double.NaN;
                    records.Add(new BootRecord(
                        evt.TimeCreated is { } t ? new DateTimeOffset(t) : DateTimeOffset.MinValue,
                        Get("BootTime"), Get("MainPathBootTime"), Get("BootPostBootTime")));
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException
            or EventLogNotFoundException
            or EventLogException)
        {
            // Records read before the failure are dropped, so callers see either the full result
            // or nothing.
            return Array.Empty<BootRecord>();
        }
        return records;
    }
}
