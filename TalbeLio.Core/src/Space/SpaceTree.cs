namespace TalbeLio.Core.Space;

/// <summary>
/// Per-directory byte and file counts for one volume. Paths are relative to the scan root; the root
/// itself is the zero-length path.
/// </summary>
public sealed record DirectorySize(string Path, long Bytes, long Files);

/// <summary>
/// Builds a display tree straight from per-directory sizes. Each size becomes a directory node,
/// missing ancestors are synthesized, and one synthetic remainder node keeps every directory's
/// children summing exactly to its bytes so the treemap re-divides losslessly when the user drills down.
/// </summary>
public static class SpaceTree
{
    /// <summary>
    /// Builds the tree for <paramref name="directories"/>; the input is ordered by depth and path here,
    /// so parents are always created before their children. The root path itself is the zero-length
    /// entry and names the root node.
    /// </summary>
    public static SpaceNode FromDirectorySizes(string rootPath, IEnumerable<DirectorySize> directories, char separator = '\\')
    {
        var root = new SpaceNode(rootPath, SpaceNodeKind.Directory, parent: null);
        var byPath = new Dictionary<string, SpaceNode>(StringComparer.OrdinalIgnoreCase) { [string.Empty] = root };

        // Sorted by depth first so a parent always exists before its children need it. A stable
        // depth sort over already path-ordered input keeps the ordering deterministic.
        foreach (DirectorySize entry in directories
            .Where(d => d.Path is not null)
            .OrderBy(d => d.Path!.Count(c => c == separator))
            .ThenBy(d => d.Path, StringComparer.Ordinal))
        {
            // A zero-length path is the root's own record. It fills the existing root node instead
            // of creating a child.
            if (entry.Path.Length == 0)
            {
                // The scan root's own record: the root node IS this entry.
                root.Bytes = entry.Bytes;
                root.FileCount = entry.Files;
                continue;
            }

            int slash = entry.Path.LastIndexOf(separator);
            // A path with no separator is a child of the root, whose key is the empty path.
            string parentPath = slash < 0 ? string.Empty : entry.Path[..slash];
            // Creates any missing ancestors first, so the new node always has a parent to attach
            // to.
            SpaceNode parent = EnsureDirectory(byPath, root, parentPath, separator);

            // The first record for a path wins. Later duplicates with the same path, ignoring
            // case, are dropped along with their sizes.
            if (byPath.ContainsKey(entry.Path))
                continue; // an earlier entry already created it

            var node = parent.AddChild(new SpaceNode(slash < 0 ? entry.Path : entry.Path[(slash + 1)..], SpaceNodeKind.Directory, parent)
            {
                Bytes = entry.Bytes,
                FileCount = entry.Files,
            });
            byPath[entry.Path] = node;
        }

        FinalizeTotals(root);
        return root;
    }

    /// <summary>
    /// Recurses up to the root, creating each missing level once. The empty-path key always exists,
    /// so the recursion always stops.
    /// </summary>
    private static SpaceNode EnsureDirectory(
        Dictionary<string, SpaceNode> byPath, SpaceNode root, string path, char separator)
    {
        if (byPath.TryGetValue(path, out SpaceNode? existing))
            return existing;

        int slash = path.LastIndexOf(separator);
        SpaceNode parent = EnsureDirectory(byPath, root, slash < 0 ? string.Empty : path[..slash], separator);
        var node = parent.AddChild(new SpaceNode(slash < 0 ? path : path[(slash + 1)..], SpaceNodeKind.Directory, parent));
        byPath[path] = node;
        return node;
    }

    /// <summary>
    /// Rolls node bytes up so every directory is at least the sum of its children (synthetic
    /// directories carry no record of their own), then adds the remainder node that absorbs whatever
    /// was attributed to the directory itself beyond its children, so the hierarchy reconciles to the byte.
    /// </summary>
    internal static void FinalizeTotals(SpaceNode root)
    {
        // Post-order without recursion: children finalized before their parent reads their totals.
        var preorder = new List<SpaceNode>();
        var stack = new Stack<SpaceNode>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            SpaceNode node = stack.Pop();
            preorder.Add(node);
            foreach (SpaceNode child in node.Children)
                stack.Push(child);
        }

        // Walking the pre-order list backwards visits every child before its parent, so child
        // totals are final when the parent adds them up.
        for (int i = preorder.Count - 1; i >= 0; i--)
        {
            SpaceNode node = preorder[i];
            if (node.Kind != SpaceNodeKind.Directory)
                continue;

            long childBytes = node.Children.Sum(c => c.Bytes);
            long childFiles = node.Children.Sum(c => c.FileCount);
            // A synthesized ancestor starts at zero bytes, so it grows to the sum of its children.
            if (node.Bytes < childBytes)
                node.Bytes = childBytes;
            if (node.FileCount < childFiles)
                node.FileCount = childFiles;

            long remainder = node.Bytes - childBytes;
            // A directory with no children keeps its own bytes and gets no remainder node.
            // Example: 100 bytes with children of 60 and 30 gives an OtherFiles node of 10.
            if (remainder > 0 && node.Children.Count > 0)
            {
                node.AddChild(new SpaceNode(string.Empty, SpaceNodeKind.OtherFiles, node)
                {
                    Bytes = remainder,
                    FileCount = node.FileCount - childFiles,
                });
            }

            // Counts every directory below, at any depth. The OtherFiles node is not a directory,
            // so it is not counted.
            node.DirectoryCount = node.Children.Where(c => c.IsDirectory).Sum(c => 1 + c.DirectoryCount);
            // Sorting happens after the remainder is added, so the remainder node is ranked by
            // size along with the real children.
            node.SortChildren();
        }
    }
}
