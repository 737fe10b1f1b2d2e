/*
 * Draws the direct children of one SpaceNode as a one-level treemap on the Surface canvas, sizing
 * tiles by byte count and colouring them from hidden XAML swatch borders. Setting Node, resizing
 * or changing theme runs Redraw, which rebuilds _tiles, the list that pairs each drawn child with
 * its layout rectangle and Border. Selection, keyboard navigation and tap handling all work
 * through indices into that list, held in _selected. Taps and arrow keys move the selection and
 * raise SelectionChanged. Double-tap, Enter or Space on a folder raise Opened, and Backspace
 * raises UpRequested, so the host page does the actual navigation.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.System;
using TalbeLio.App.Services;
using TalbeLio.Core.Space;

namespace TalbeLio.App.Controls;

/// <summary>One-level squarified treemap (Bruls): size→area, type→hue, drill to open folders.
/// Enter → open folder; Backspace → go back. Holds at most <see cref="MaxTiles"/> tiles.</summary>
public sealed partial class Treemap : UserControl
{
    /// <summary>
    /// Past this many children, the first 119 are kept and the rest are merged into one aggregate
    /// tile, so the chart never draws more than 120 tiles.
    /// </summary>
    private const int MaxTiles = 120;
    /// <summary>
    /// Subtracted from each Border's width and height so neighbouring tiles show a one-pixel seam,
    /// while the stored rectangles stay unshrunk.
    /// </summary>
    private const double Gap = 1.0;

    public event EventHandler<SpaceNode>? SelectionChanged;
    public event EventHandler<SpaceNode>? Opened;
    public event EventHandler? UpRequested;

    private SpaceNode? _node;
    /// <summary>
    /// Holds only the tiles actually drawn, in layout order. Because slivers are skipped, an index
    /// here can differ from the child's index in the node's Children.
    /// </summary>
    private readonly List<(SpaceNode Node, TreemapRect Rect, Border Tile)> _tiles = [];
    private int _selected = -1;

    public Treemap()
    {
        InitializeComponent();
        SizeChanged += (_, _) => Redraw();

        // Swatch brushes come from the XAML, so a theme change needs a redraw.
        ActualThemeChanged += (_, _) => Redraw();
    }

    /// <summary>
    /// Resetting _selected to -1 before Redraw makes the new chart start on its first tile, since
    /// Redraw selects Math.Max(0, -1) = 0.
    /// </summary>
    public SpaceNode? Node { get => _node; set { _node = value; _selected = -1; Redraw(); } }

    /// <summary>Moves the selection to one child without raising
    /// <see cref="SelectionChanged"/>.</summary>
    public void Select(SpaceNode? node)
    {
        // Matches by reference, so a node that is not drawn, whether skipped as a sliver or folded
        // into the aggregate tile, leaves the selection where it was.
        var i = _tiles.FindIndex(t => ReferenceEquals(t.Node, node));
        if (i >= 0) SetSelected(i, raise: false);
    }

    public SpaceNode? Selected => _selected is >= 0 && _selected < _tiles.Count ? _tiles[_selected].Node : null;

    private void Redraw()
    {
        Surface.Children.Clear();
        _tiles.Clear();
        var node = _node;
        // Falls back to the control's own size while the canvas has not been measured yet.
        var w = Surface.ActualWidth > 0 ? Surface.ActualWidth : ActualWidth;
        var h = Surface.ActualHeight > 0 ? Surface.ActualHeight : ActualHeight;
        if (node is null || w <= 4 || h <= 4) return;

        // Children with zero bytes would get no area, so they are dropped before layout.
        var children = node.Children.Where(c => c.Bytes > 0).ToList();
        if (children.Count > MaxTiles)
        {
            // Fold the overflow into one aggregate tile so count and area agree.
            var overflow = children.Skip(MaxTiles - 1).ToList();
            // For example, with 150 children, 119 stay and the other 31 are summed into one
            // OtherFiles node parented to this node, giving 120 values for the layout.
            children = children.Take(MaxTiles - 1).ToList();
            children.Add(new SpaceNode(string.Empty, SpaceNodeKind.OtherFiles, node)
            {
                Bytes = overflow.Sum(r => r.Bytes),
                FileCount = overflow.Sum(r => r.FileCount),
            });
        }
        // One value goes in per child, and the loop reads rects[i] for child i, so the rectangles
        // line up with children by position.
        var rects = SquarifiedTreemap.Layout(children.Select(i => (double)i.Bytes).ToArray(), new TreemapRect(0, 0, w, h));
        for (var i = 0; i < children.Count; i++)
        {
            var r = rects[i];
            // Rectangles under 2 px on either side are neither drawn nor added to _tiles, so they
            // cannot be selected.
            if (r.Width < 2 || r.Height < 2) continue;
            var tile = CreateTile(children[i], r);
            Canvas.SetLeft(tile, r.X);
            Canvas.SetTop(tile, r.Y);
            Surface.Children.Add(tile);
            _tiles.Add((children[i], r, tile));
        }
        // The tiles are new Borders, so the accent must be reapplied. The old index is kept across
        // resizes, and raise is false so a redraw is not reported as a user selection.
        SetSelected(_tiles.Count > 0 ? Math.Max(0, _selected) : -1, raise: false);
    }

    private Border CreateTile(SpaceNode n, TreemapRect r)
    {
        var title = Swatch(TextSwatch); // deliberately text-dark on hue for contrast
        var tile = new Border
        {
            Width = Math.Max(0, r.Width - Gap),
            Height = Math.Max(0, r.Height - Gap),
            Background = Fill(n),
            BorderBrush = Swatch(StrokeSwatch),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(r.Width > 24 && r.Height > 24 ? 4 : 0),
            Padding = new Thickness(6, 4, 6, 4),
            Tag = n,
        };
        // The same text serves as tooltip and automation name. The Raw view keeps individual tiles
        // out of the automation tree, and the control announces the selected tile through its own
        // name instead.
        var describe = Describe(n);
        ToolTipService.SetToolTip(tile, describe);
        AutomationProperties.SetName(tile, describe);
        AutomationProperties.SetAccessibilityView(tile, AccessibilityView.Raw);
        // Only tiles at least 72×34 get a title; those 52 or more tall also get a size line.
        if (r.Width >= 72 && r.Height >= 34)
        {
            var inner = new StackPanel { Spacing = 0 };
            inner.Children.Add(new TextBlock
            {
                Text = TitleOf(n),
                Foreground = title,
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
            });
            if (r.Height >= 52)
                inner.Children.Add(new TextBlock { Text = L.Bytes(n.Bytes), Foreground = title, FontSize = 11, Opacity = 0.8, TextTrimming = TextTrimming.CharacterEllipsis });
            tile.Child = inner;
        }
        // These handlers belong to tiles that are thrown away on the next Redraw.
        tile.Tapped += OnTileTapped;
        tile.DoubleTapped += OnTileDoubleTapped;
        return tile;
    }

    /// <summary>Reads a brush from a hidden swatch in the XAML, so the chart follows the theme.</summary>
    private static Brush Swatch(Border b) => b.Background;

    /// <summary>
    /// Folders and the aggregate tile have fixed colours. Files are coloured by their extension's
    /// category, and any unmatched category uses the Other swatch.
    /// </summary>
    private Brush Fill(SpaceNode n)
    {
        if (n.IsDirectory) return Swatch(FolderSwatch);
        if (n.Kind == SpaceNodeKind.OtherFiles) return Swatch(OtherSwatch);
        return FileTypes.CategoryOf(n.Extension) switch
        {
            "video" => Swatch(VideoSwatch),
            "image" => Swatch(ImageSwatch),
            "audio" => Swatch(AudioSwatch),
            "document" => Swatch(DocumentSwatch),
            "archive" => Swatch(ArchiveSwatch),
            "diskImage" => Swatch(DiskImageSwatch),
            "program" => Swatch(ProgramSwatch),
            "code" => Swatch(CodeSwatch),
            "system" => Swatch(SystemSwatch),
            _ => Swatch(OtherSwatch),
        };
    }

    /// <summary>
    /// The aggregate tile is created with an empty name, so its title shows how many files it
    /// merges instead.
    /// </summary>
    private static string TitleOf(SpaceNode n)
        => n.Kind == SpaceNodeKind.OtherFiles ? L.Format("winapp.diskmap.otherFiles", ("count", n.FileCount)) : n.Name;

    /// <summary>tooltip/AutomationProperties: name, kind, size,
    /// share of parent.</summary>
    private static string Describe(SpaceNode n)
    {
        // For files, the localized kind key is built from the category string.
        var kind = n.IsDirectory
            ? L.Get("winapp.diskmap.kindFolder")
            : n.Kind == SpaceNodeKind.OtherFiles ? L.Get("winapp.diskmap.kindOther")
            : L.Get("winapp.diskmap.type." + FileTypes.CategoryOf(n.Extension));
        // The share is formatted with P1 in the UI culture, so 0.1234 shows as 12.3 with that
        // culture's percent sign.
        return L.Format("winapp.diskmap.tileName",
            ("name", TitleOf(n)), ("kind", kind), ("size", L.Bytes(n.Bytes)), ("percent", n.ShareOfParent.ToString("P1", System.Globalization.CultureInfo.CurrentUICulture)));
    }

    /// <summary>Moves the selection accent to one tile and names the
    /// control after it for assistive technology.</summary>
    private void SetSelected(int index, bool raise)
    {
        // Restores the plain stroke on the previously selected tile before the new one is
        // accented.
        if (_selected is >= 0 && _selected < _tiles.Count)
        {
            _tiles[_selected].Tile.BorderBrush = Swatch(StrokeSwatch);
            _tiles[_selected].Tile.BorderThickness = new Thickness(1);
        }
        _selected = index;
        // An out-of-range index is still stored, so no tile is accented and Selected returns null.
        if (index < 0 || index >= _tiles.Count) return;
        var (node, _, tile) = _tiles[index];
        tile.BorderBrush = Swatch(SelectedSwatch);
        tile.BorderThickness = new Thickness(3);
        // The control carries the selected tile's description as its name
        // and announces the change.
        var describe = Describe(node);
        // The old name is captured so the property-changed event carries both the old and the new
        // value.
        var previousName = AutomationProperties.GetName(this);
        AutomationProperties.SetName(this, describe);
        var peer = FrameworkElementAutomationPeer.FromElement(this);
        if (peer is not null)
        {
            peer.RaisePropertyChangedEvent(AutomationElementIdentifiers.NameProperty, previousName, describe);
            peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        if (raise) SelectionChanged?.Invoke(this, node);
    }

    private void OnTileTapped(object sender, TappedRoutedEventArgs e)
    {
        if (sender is not Border tile) return;
        // The sender is matched by reference, because a stale tile from before a redraw is no
        // longer in the list.
        var i = _tiles.FindIndex(t => ReferenceEquals(t.Tile, tile));
        if (i >= 0) SetSelected(i, raise: true);
        // A tap moves focus into the treemap so the arrow keys work next.
        Focus(FocusState.Pointer);
        // Single tap selects; double-tap (below) opens.
        e.Handled = true;
    }

    private void OnTileDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // Files and the aggregate tile ignore double-tap, but the event is still marked handled.
        if (sender is Border tile && tile.Tag is SpaceNode n && n.IsDirectory) Opened?.Invoke(this, n);
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyRoutedEventArgs e)
    {
        // Arrow navigation by treemap geometry.
        var rects = _tiles.Select(t => t.Rect).ToList();
        // Neighbor picks a tile by geometry in the given direction. int.MinValue marks a key that
        // is not navigation, while -1 (such as End with no tiles) means the key is consumed but
        // nothing moves.
        int next = e.Key switch
        {
            VirtualKey.Right => SquarifiedTreemap.Neighbor(rects, _selected, +1, 0),
            VirtualKey.Left => SquarifiedTreemap.Neighbor(rects, _selected, -1, 0),
            VirtualKey.Down => SquarifiedTreemap.Neighbor(rects, _selected, 0, +1),
            VirtualKey.Up => SquarifiedTreemap.Neighbor(rects, _selected, 0, -1),
            VirtualKey.Home => rects.Count > 0 ? 0 : -1,
            VirtualKey.End => rects.Count - 1,
            _ => int.MinValue,
        };
        // Navigation keys are consumed even when there is no tile to move to, so they do not
        // bubble to the page.
        if (next != int.MinValue)
        {
            if (next >= 0) SetSelected(next, raise: true);
            e.Handled = true;
            return;
        }

        // Enter/Space open the selected folder, like a double-tap; the
        // caller drills on `Opened`.
        if (e.Key is VirtualKey.Enter or VirtualKey.Space && Selected is { IsDirectory: true } selDir)
        {
            Opened?.Invoke(this, selDir);
            e.Handled = true;
        }
        else if (e.Key == VirtualKey.Back)
        {
            // One level up. The control reports intent; the page owns
            // navigation state, like Opened.
            UpRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
        else
            base.OnKeyDown(e);
    }

    /// <summary>
    /// Replaces the default peer so assistive technology sees one focusable list rather than
    /// individual tiles.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new TreemapAutomationPeer(this);

    /// <summary>Accessible peer for the whole treemap: a focusable list.</summary>
    private sealed partial class TreemapAutomationPeer : FrameworkElementAutomationPeer
    {
        public TreemapAutomationPeer(Treemap owner) : base(owner) { }
        /// <summary>
        /// The control is reported as a List, and the selected tile's description reaches assistive
        /// technology through the Name that SetSelected assigns.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.List;
        protected override string GetClassNameCore() => "Treemap";
        protected override bool IsKeyboardFocusableCore() => true;
    }
}
