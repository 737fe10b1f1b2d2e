namespace TalbeLio.App.ViewModels;

using TalbeLio.Core.Space;

/// <summary>One breadcrumb entry along the current drill-down path.</summary>
public sealed record Crumb(string Name, SpaceNode Node)
{
    /// <summary>
    /// Overridden so controls that render an item with ToString, such as a breadcrumb bar without a
    /// template, show the folder name instead of the record's generated member listing.
    /// </summary>
    public override string ToString() => this.Name;
}

/// <summary>One tile in the storage-usage floor: a space folder plus a reclaimable category.</summary>
/// <param name="Path">The folder on disk for a folder row; <c>null</c> for a category row.</param>
/// <param name="Node">The backing space-tree node for a folder row; <c>null</c> for a category row.</param>
public sealed record SpaceRow(string Name, string Detail, string Size, double Share, string? Path, SpaceNode? Node)
{
    /// <summary>The text read out by screen readers for this row.</summary>
    public string AutomationName => $"{this.Name}, {this.Size}, {this.Detail}";

    /// <summary>Whether this row is an actionable filesystem folder.</summary>
    public bool HasPath => this.Path is not null;
}
