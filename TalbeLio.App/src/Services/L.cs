using System.Globalization;
using System.Text.Json;
using Microsoft.Windows.ApplicationModel.Resources;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

using TalbeLio.Core.Localization;

namespace TalbeLio.App.Services;

/// <summary>
/// Localization for WinUI: strings come from the package resources; the language is
/// applied via a ResourceContext qualifier with a change event. The locale list is read
/// from shared/locales.json.
/// </summary>
public sealed record LocaleInfo(string Code, string Name, string EnglishName, string Bcp47,
    string Dir);

/// <summary>
/// Static state is shared by the whole process; Locales loads once, on first use of the class.
/// </summary>
public static class L
{
    public static IReadOnlyList<LocaleInfo> Locales { get; } = LoadLocales();

    private static List<LocaleInfo> LoadLocales()
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(
                Path.Combine(AppPaths.AppDir, "shared", "locales.json")));
            return doc.RootElement.GetProperty("locales").EnumerateArray()
                .Select(l => new LocaleInfo(l.GetProperty("code").GetString()!,
                l.GetProperty("name").GetString()!, l.GetProperty("englishName").GetString()!,
                l.GetProperty("bcp47").GetString()!, l.GetProperty("dir").GetString()!)).ToList();
        }
        catch (Exception e) when (e is IOException or JsonException
                                     or KeyNotFoundException)
        {
            // Fallback when locales.json is missing, malformed or lacks a field; other exception
            // types still propagate.
            return new List<LocaleInfo>
            {
                new("en", "English", "English", "en-US", "ltr"),
                new("ko", "한국어", "Korean", "ko-KR", "ltr"),
            };
        }
    }

    private static readonly ResourceManager Manager = new();
    private static ResourceContext _context = Manager.CreateResourceContext();
    private static string _locale = "en";
    public static string Locale => _locale;

    public static event EventHandler? LanguageChanged;

    /// <summary>
    /// Applies a language. A known locale code selects its BCP-47 tag; otherwise the
    /// current UI culture is used and mapped to the closest known locale (default "en").
    /// Updates the resource context and UI culture, then raises LanguageChanged.
    /// </summary>
    public static void SetLanguage(string? code)
    {
        var canonical = code == null ? null : Locales.FirstOrDefault(l => l.Code == code);
        var bcp47 = canonical?.Bcp47 ?? CultureInfo.CurrentUICulture.Name;
        // An unknown or null code maps by prefix, so a UI culture of "ko-KR" yields "ko"; a
        // culture no locale prefixes falls back to "en" while bcp47 keeps the system tag.
        _locale = canonical?.Code
                 ?? Locales.FirstOrDefault(l => bcp47.StartsWith(l.Code,
                        StringComparison.OrdinalIgnoreCase))?.Code
                 ?? "en";
        // A new context is created rather than mutated, so lookups in Get see only the new
        // Language qualifier.
        _context = Manager.CreateResourceContext();
        _context.QualifierValues["Language"] = bcp47;
        // Set before raising LanguageChanged so handlers that format numbers or sizes already see
        // the new culture.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(bcp47);
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    public static bool IsRightToLeft =>
        Locales.FirstOrDefault(l => l.Code == _locale)?.Dir == "rtl";

    public static string Get(string key)
    {
        // Resource names use underscores, so "winapp.notify.doneTitle" is looked up as
        // "winapp_notify_doneTitle".
        var name = key.Replace('.', '_');
        try
        {
            var candidate = Manager.MainResourceMap.GetSubtree("Resources")
                .TryGetValue(name, _context);
            if (candidate != null) return candidate.ValueAsString;
        }
        catch (Exception)
        {
        }

        // A missing key or failed lookup returns the key itself, never null or an empty string.
        return key;
    }

    /// <summary>Locale-formatted ICU message.</summary>
    public static string Format(string key, params (string, object)[] args) =>
        IcuMessage.Format(Get(key), _locale, args.ToDictionary(a => a.Item1, a => a.Item2));

    public static string Bytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        var i = 0;
        double value = bytes;
        // Stops at TB, so larger sizes stay in TB; 1536 gives "1.5 KB" and 1023 gives "1023 B"
        // with no decimals.
        while (value >= 1024 && i < units.Length - 1)
        {
            value /= 1024;
            i++;
        }

        return value.ToString(i == 0 ? "0" : "0.#", CultureInfo.CurrentUICulture) + " " + units[i];
    }
}

/// <summary>XAML markup: Text="{loc:Loc Key=...}" resolves a localized string.</summary>
[MarkupExtensionReturnType(ReturnType = typeof(string))]
public sealed class Loc : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    protected override object ProvideValue() => L.Get(Key);
}
