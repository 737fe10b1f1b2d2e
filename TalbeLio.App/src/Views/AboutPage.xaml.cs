/*
 * Fills the about page's version line, rule-pack summary and help link in the constructor, reading
 * the loaded rule pack and its error from the shared app services.
 */
namespace TalbeLio.App.Views
{
    using TalbeLio.Core.Links;
    using Microsoft.UI.Xaml;
    using Microsoft.UI.Xaml.Controls;
    using Microsoft.UI.Xaml.Data;
    using Microsoft.UI.Xaml.Input;
    using Microsoft.UI.Xaml.Media;
    using Microsoft.UI.Xaml.Navigation;

    using TalbeLio.App.Services;
    using TalbeLio.Core.Rules;

    using System;

    public sealed partial class AboutPage : Page
    {
        public string VersionText { get; }
        public string RulePackText { get; }
        public Uri HelpUri { get; }

        public AboutPage()
        {
            VersionText = "SafeCleanup " + (typeof(AboutPage).Assembly.GetName().Version?.ToString(3) ?? "0.1.0");
            var pack = AppServices.Current.Pack;
            // With no pack loaded, the stored load error appears, or nothing; otherwise the line
            // shows only the first 12 characters of the hash.
            RulePackText = pack is null ? AppServices.Current.PackError ?? string.Empty : L.Format("app.settings.rulePack", ("version", pack.Pack.Version)) + $" · {pack.Signature} · sha256 {pack.CanonicalSha256.Substring(0, 12)}";
            HelpUri = WebLinks.Support(L.Locale);
            // The properties are assigned before this call, so the markup it loads can read them.
            InitializeComponent();
        }
    }
}
