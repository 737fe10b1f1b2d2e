using System.Text.RegularExpressions;

namespace TalbeLio.Core.Links;

/// <summary>
/// Supporting links shown by the Windows shell (support page, public report viewer) —
/// paths per website-locale-infrastructure-v1.md §J.2, locale-aware with an English fallback.
/// </summary>
public static partial class WebLinks
{
    public const string Origin = "https://product-site.example";

    [GeneratedRegex(@"^[a-z]{2,3}(-[a-z0-9]{2,8})?$")]
    private static partial Regex LocalePathRegex();

    /// <summary>URL locale path for a culture tag ("zh-CN" → "zh-cn"); anything outside the
    /// Worker's route grammar falls back to "en" (a bad locale would 404 and hide the link).</summary>
    public static string LocalePath(string? localeCode)
    {
        // Null means "en". Culture tags are lowercased, so "zh-CN" becomes "zh-cn" and "pt-BR"
        // becomes "pt-br".
        var code = (localeCode ?? "en").Trim().ToLowerInvariant();
        // Tags with a script or extra subtags, such as "zh-hans-cn", fall back to "en".
        return LocalePathRegex().IsMatch(code) ? code : "en";
    }

    public static Uri Support(string? localeCode) => new(Origin + "/" + LocalePath(localeCode) + "/support/");

    public static Uri ReportViewer(string? localeCode) =>
        new(Origin + "/" + LocalePath(localeCode) + "/report/");
}
