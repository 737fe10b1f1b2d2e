namespace TalbeLio.Core.Space;

/// <summary>
/// One node in the scan tree, a directory, a file, or a synthetic aggregate.
/// </summary>
public sealed class SpaceNode
{
    /// <summary>
    /// Stays null until the first child is added, so leaf nodes carry no list.
    /// </summary>
    private List<SpaceNode>? _children;

    public SpaceNode(string name, SpaceNodeKind kind, SpaceNode? parent)
    {
        Name = name;
        Kind = kind;
        Parent = parent;
    }

    public string Name { get; }
    public SpaceNodeKind Kind { get; }
    public SpaceNode? Parent { get; }

    /// <summary>Allocated bytes (the size-on-disk the scan attributed).</summary>
    public long Bytes { get; set; }

    /// <summary>Apparent end-of-file bytes (logical size). Together with <see cref="Bytes"/> this shows
    /// sparse amplification: logical > allocated means the data exists logically but costs less on disk.</summary>
    public long LogicalBytes { get; set; }

    /// <summary>Files at any residual depth underneath, for the totals line.</summary>
    public long FileCount { get; set; }

    public long DirectoryCount { get; set; }

    public bool Inaccessible { get; set; }

    /// <summary>File extension of a file node. Empty for directories.</summary>
    public string Extension => Kind == SpaceNodeKind.File ? FileTypes.ExtensionOf(Name) : string.Empty;

    /// <summary>
    /// Leaves return a shared empty array, so callers never see null and never need to check.
    /// </summary>
    public IReadOnlyList<SpaceNode> Children => (IReadOnlyList<SpaceNode>?)_children ?? Array.Empty<SpaceNode>();

    public bool IsDirectory => Kind == SpaceNodeKind.Directory;

    public SpaceNode AddChild(SpaceNode child)
    {
        (_children ??= new List<SpaceNode>()).Add(child);
        return child;
    }

    /// <summary>Sort children biggest first; ties by name so the layout is stable across rebuilds.</summary>
    public void SortChildren()
    {
        _children?.Sort(static (a, b) =>
        {
            int cmp = b.Bytes.CompareTo(a.Bytes);
            return cmp != 0 ? cmp : string.CompareOrdinal(a.Name, b.Name);
        });
    }

    /// <summary>
    /// The root keeps its full path as Name; only the nodes below it add names. Example: root "C:\"
    /// and a child "Users" give "C:\Users", while root "D:\data" gives "D:\data\Users".
    /// </summary>
    public string FullPath(char separator)
    {
        if (Parent == null)
            return Name;

        var parts = new Stack<string>();
        // The loop stops before the root, so the root's name is added once, as the prefix.
        for (var node = this; node.Parent != null; node = node.Parent)
            parts.Push(node.Name);

        string root = Root.Name;
        string sep = separator.ToString();
        // Adds a separator only when the root does not already end with one, so a drive root never
        // doubles it.
        string prefix = root.EndsWith(separator) ? root : root + sep;
        return prefix + string.Join(sep, parts);
    }

    /// <summary>
    /// Walks every parent on each call, so its cost grows with depth.
    /// </summary>
    public SpaceNode Root
    {
        get
        {
            var node = this;
            while (node.Parent != null)
                node = node.Parent;
            return node;
        }
    }

    /// <summary>This node and its ancestors, root first, for the breadcrumb.</summary>
    public IReadOnlyList<SpaceNode> Ancestry()
    {
        var chain = new List<SpaceNode>();
        for (SpaceNode? node = this; node != null; node = node.Parent)
            chain.Add(node);
        chain.Reverse();
        return chain;
    }

    /// <summary>
    /// Share of the parent's bytes. No parent, or zero or negative parent bytes, read as "entire node".
    /// </summary>
    public double ShareOfParent
    {
        get
        {
            SpaceNode? parent = Parent;
            // Returning 1.0 here avoids dividing by zero on the root or on an empty parent.
            if (parent == null || parent.Bytes <= 0)
                return 1.0;

            return (double)Bytes / parent.Bytes;
        }
    }

    public override string ToString() => $"{Name} ({Kind}, {Bytes} B)";
}
