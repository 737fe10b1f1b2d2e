/*
 * Hosts the app shell: a custom title bar, a NavigationView whose item tags map to page types, and
 * a title-bar search box that finds navigation items by their display text. OnNavSelectionChanged
 * turns a selected item's tag into a page type and loads it into ContentFrame, logging any
 * failure. Navigate and the search handlers reach pages only by changing the selected item. The
 * title bar's inset columns and the search box's passthrough region are recomputed on activation
 * and on resizes, and caption button colors follow the theme. The static Instance lets other code
 * call Navigate, ApplyTheme or ReloadForLanguage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI;
using Windows.UI.ViewManagement;
using TalbeLio.App.Services;
using TalbeLio.Core.Privacy;
using TalbeLio.App.Views;

namespace TalbeLio.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Points at the most recently constructed window, so after ReloadForLanguage it already refers
    /// to the replacement before the old window closes.
    /// </summary>
    public static MainWindow? Instance { get; private set; }

    /// <summary>
    /// Keys must equal the Tag strings of the navigation items; a tag missing here is ignored by
    /// the selection handler, so a new page needs both an entry and a matching item.
    /// </summary>
    private static readonly Dictionary<string, Type> Pages = new()
    {
        ["home"] = typeof(HomePage),
        ["results"] = typeof(ResultsPage),
        ["history"] = typeof(HistoryPage),
        ["startup"] = typeof(StartupPage),
        ["duplicates"] = typeof(DuplicatesPage),
        ["link"] = typeof(LinkPage),
        ["performance"] = typeof(PerformancePage),
        ["resources"] = typeof(ResourcesPage),
        ["diskmap"] = typeof(DiskMapPage),
        ["apps"] = typeof(AppsPage),
        ["updates"] = typeof(UpdatesPage),
        ["browsers"] = typeof(BrowserPrivacyPage),
        ["settings"] = typeof(SettingsPage),
        ["about"] = typeof(AboutPage),
    };

    public MainWindow()
    {
        InitializeComponent();
        Instance = this;

        // With content extended into the title bar, AppTitleBar becomes the drag area and the app
        // must keep its own controls clear of the caption buttons, which UpdateTitleBarRegions
        // handles.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;

        // The window/taskbar icon otherwise falls back to the generic executable
        // icon whenever the app runs unpackaged.
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"));
        AppWindow.Title = "SafeCleanup";

        Activated += OnActivated;
        // XamlRoot is only available once Root has loaded, and onboarding is skipped if it is
        // still null.
        Root.Loaded += (_, _) =>
        {
            var root = Root.XamlRoot;
            if (root is not null) _ = Onboarding.ShowIfNeededAsync(root, Root.ActualTheme);
        };
        AppTitleBar.SizeChanged += (_, _) => UpdateTitleBarRegions();
        SearchBox.SizeChanged += (_, _) => UpdateTitleBarRegions();
        Root.ActualThemeChanged += (_, _) => ApplyCaptionButtonColors();
        ContentFrame.NavigationFailed += (_, e) =>
        {
            TestHooks.Diagnostic("navigation-failed", $"{e.SourcePageType?.Name}: {e.Exception}");
        };

        // Theme and flow direction are set before the first item is selected, so the first page
        // appears with them already in place.
        ApplyTheme();
        ApplyFlowDirection();
        Nav.SelectedItem = NavHome;
    }

    public void Navigate(string tag)
    {
        // Searches both menu and footer items; an unknown tag leaves the selection unchanged.
        var item = AllItems().FirstOrDefault(i => (string?)i.Tag == tag);
        if (item is not null) Nav.SelectedItem = item;
    }

    private IEnumerable<NavigationViewItem> AllItems() =>
        Nav.MenuItems.Concat(Nav.FooterMenuItems).OfType<NavigationViewItem>();

    private void OnNavSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Reselecting the item of the page already shown does not push a duplicate page.
        if (args.SelectedItem is NavigationViewItem item && item.Tag is string tag
            && Pages.TryGetValue(tag, out var page) && ContentFrame.CurrentSourcePageType != page)
        {
            try { ContentFrame.Navigate(page, null, Motion.PageTransition()); }
            catch (Exception ex) { LogPageFailure(tag, ex); }
        }
    }

    /// <summary>
    /// The exception text is redacted before it is written, and an IO or access error while logging
    /// is swallowed so a logging failure cannot escape the navigation handler.
    /// </summary>
    private static void LogPageFailure(string tag, Exception ex)
    {
        TestHooks.Diagnostic("page-failed", $"{tag}: {ex}");
        try
        {
            Directory.CreateDirectory(AppPaths.DataRoot);
            File.AppendAllText(Path.Combine(AppPaths.DataRoot, "page-errors.log"),
                $"{DateTimeOffset.Now:O} {tag} {new Redactor().RedactText(ex.ToString())}{Environment.NewLine}");
        }
        catch (Exception logEx) when (logEx is IOException or UnauthorizedAccessException) { }
    }

    private void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        // Dim the title text rather than the whole page when the window loses focus.
        AppTitleText.Opacity = args.WindowActivationState == WindowActivationState.Deactivated ? 0.6 : 1;
        UpdateTitleBarRegions();
    }

    /// <summary>
    /// Sizes the title bar's inset columns to keep clear of the system caption areas,
    /// and marks the search box as a passthrough region so that it stays interactive
    /// inside the title bar's drag area.
    /// </summary>
    private void UpdateTitleBarRegions()
    {
        var root = AppTitleBar.XamlRoot;
        if (root is null) return;
        // Title bar insets and region rectangles are in physical pixels while XAML layout uses
        // effective pixels; a zero or negative scale returns early rather than dividing by it.
        var scale = root.RasterizationScale;
        if (scale <= 0) return;

        var bar = AppWindow.TitleBar;

        // Example: a right inset of 138 physical pixels at scale 1.5 gives a column 92 effective
        // pixels wide.
        RightInsetColumn.Width = new GridLength(bar.RightInset / scale);
        LeftInsetColumn.Width = new GridLength(bar.LeftInset / scale);

        // Bounds are relative to the window content in effective pixels, then scaled back to
        // physical pixels; an X of 200 at scale 1.25 becomes 250.
        var bounds = SearchBox.TransformToVisual(null).TransformBounds(
            new Rect(0, 0, SearchBox.ActualWidth, SearchBox.ActualHeight));
        var region = new RectInt32(
            (int)Math.Round(bounds.X * scale),
            (int)Math.Round(bounds.Y * scale),
            (int)Math.Round(bounds.Width * scale),
            (int)Math.Round(bounds.Height * scale));

        // Each call replaces the whole passthrough set with the search box's rectangle alone.
        InputNonClientPointerSource.GetForWindowId(AppWindow.Id).SetRegionRects(
            NonClientRegionKind.Passthrough, [region]);
    }

    private void ApplyCaptionButtonColors()
    {
        var bar = AppWindow.TitleBar;

        // In high contrast, null colors return the caption buttons to the system defaults.
        if (new AccessibilitySettings().HighContrast)
        {
            bar.ButtonBackgroundColor = bar.ButtonInactiveBackgroundColor = null;
            bar.ButtonForegroundColor = bar.ButtonInactiveForegroundColor = null;
            bar.ButtonHoverBackgroundColor = bar.ButtonPressedBackgroundColor = null;
            bar.ButtonHoverForegroundColor = null;
            return;
        }

        var dark = Root.ActualTheme == ElementTheme.Dark;
        bar.ButtonBackgroundColor = Colors.Transparent;
        bar.ButtonInactiveBackgroundColor = Colors.Transparent;
        bar.ButtonForegroundColor = dark ? Colors.White : Colors.Black;
        bar.ButtonHoverForegroundColor = dark ? Colors.White : Colors.Black;
        bar.ButtonHoverBackgroundColor = dark ? Color.FromArgb(0x15, 255, 255, 255) : Color.FromArgb(0x0F, 0, 0, 0);
        bar.ButtonPressedBackgroundColor = dark ? Color.FromArgb(0x0B, 255, 255, 255) : Color.FromArgb(0x0A, 0, 0, 0);
        bar.ButtonInactiveForegroundColor = dark ? Color.FromArgb(0x87, 255, 255, 255) : Color.FromArgb(0x72, 0, 0, 0);
    }

    /// <summary>
    /// Items without a string tag are left out; the title falls back to the tag when Content is
    /// null.
    /// </summary>
    private List<NavTarget> Targets() => AllItems()
        .Where(i => i.Tag is string)
        .Select(i => new NavTarget((string)i.Tag, i.Content?.ToString() ?? (string)i.Tag!))
        .ToList();

    private void OnSearchTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only typing refreshes suggestions, so the Text assignments in the other search handlers
        // do not reopen the list. An empty query lists every target.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
        var q = sender.Text.Trim();
        var matches = Targets().Where(t => q.Length == 0 || t.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
        // The no-results entry is a plain string, so choosing it is ignored by the chosen handler
        // and submitting falls back to a text match.
        sender.ItemsSource = matches.Count > 0 ? matches : new List<string> { L.Get("winapp.nav.searchNoResults") };
    }

    private void OnSearchSuggestionChosen(AutoSuggestBox sender, AutoSuggestBoxSuggestionChosenEventArgs args)
    {
        if (args.SelectedItem is NavTarget target) sender.Text = target.Title;
    }

    private void OnSearchQuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // Without a chosen suggestion the first title containing the query wins; an empty query
        // matches the first target because every string contains the empty string.
        var chosen = args.ChosenSuggestion as NavTarget
                     ?? Targets().FirstOrDefault(t => t.Title.Contains(args.QueryText.Trim(), StringComparison.CurrentCultureIgnoreCase));
        if (chosen is null) return;
        Navigate(chosen.Tag);
        sender.Text = string.Empty;
        ContentFrame.Focus(FocusState.Programmatic);
    }

    private void OnSearchAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        SearchBox.Focus(FocusState.Keyboard);
        // Marking it handled stops the key press from also reaching other handlers.
        args.Handled = true;
    }

    public void ApplyTheme()
    {
        // Any stored value other than light or dark, including null, follows the system theme.
        Root.RequestedTheme = AppServices.Current.Settings.Current.Theme switch
        {
            "light" => ElementTheme.Light,
            "dark" => ElementTheme.Dark,
            _ => ElementTheme.Default,
        };
        // Caption buttons are drawn by the system, not XAML, so they are recolored explicitly
        // whenever the theme is applied.
        ApplyCaptionButtonColors();
    }

    public void ApplyFlowDirection() =>
        Root.FlowDirection = L.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public void ReloadForLanguage()
    {
        // WinUI binds resources at parse time, so a language change is applied by
        // re-creating the window and returning to settings.
        var window = new MainWindow();
        window.Activate();
        window.Navigate("settings");
        Close();
    }
}
