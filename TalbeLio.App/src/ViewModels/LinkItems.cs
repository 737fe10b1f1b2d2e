/*
 * Turns paired-device and receive-folder data into immutable rows whose display and accessibility
 * strings are formatted once, at construction, through L. Because rows never change afterwards,
 * any change in the data means building new rows.
 */
using System.Globalization;
using TalbeLio.App.Services;
using TalbeLio.Engine.Link;

namespace TalbeLio.App.ViewModels;

/// <summary>A paired desktop row prepared for stable, localized WinUI bindings.</summary>
public sealed class LinkDeviceItem
{
    public LinkDeviceItem(LinkPairedDevice device)
    {
        Name = device.Name;
        // The last-used time is converted to local time and formatted with the "g" pattern of the
        // current UI culture, so the text follows the user's display language.
        Detail = L.Format(
            "winapp.link.deviceDetail",
            ("fingerprint", device.ShortFingerprint),
            ("time", device.LastUsedAt.ToLocalTime().ToString(
                "g",
                CultureInfo.CurrentUICulture)));
        ForgetAutomationName = L.Format(
            "winapp.link.forgetAutomation",
            ("name", device.Name));
    }

    public string Name { get; }

    public string Detail { get; }

    public string ForgetAutomationName { get; }
}

/// <summary>A receive folder row; the flag marks folders outside the standard media locations.</summary>
public sealed class LinkFolderItem
{
    public LinkFolderItem(string path, bool isStandardMedia)
    {
        Path = path;
        RemoveAutomationName = L.Format(
            "winapp.link.removeFolderAutomation",
            ("folder", path));
        // Stored inverted: true means the folder lies outside the standard media locations.
        IsNonStandard = !isStandardMedia;
    }

    public string Path { get; }

    public string RemoveAutomationName { get; }

    public bool IsNonStandard { get; }
}
