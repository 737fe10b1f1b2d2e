namespace TalbeLio.Core.Space;

/// <summary>
/// Extension-based file-type categories for the Space explorer, kept
/// data-only so the categorisation is unit-testable.
/// </summary>
public static class FileTypes
{
    public const string Video = "video";
    public const string Image = "image";
    public const string Audio = "audio";
    public const string Document = "document";
    public const string Archive = "archive";
    public const string DiskImage = "diskImage";
    public const string Program = "program";
    public const string Code = "code";
    public const string System = "system";
    public const string Other = "other";

    /// <summary>order the result list is grouped/filtered in</summary>
    public static readonly IReadOnlyList<string> All = [Video, Image, Audio, Document, Archive, DiskImage, Program, Code, System, Other];

    private static readonly Dictionary<string, string> Map = Build();

    private static Dictionary<string, string> Build()
    {
        // The lookup ignores case, so ".JPG" matches even without the lower-casing in ExtensionOf.
        var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        void Add(string category, params string[] exts)
        {
            foreach (var e in exts)
                m["." + e] = category;
        }

        // Later Add calls overwrite earlier ones: "ts" is listed under Video here and under Code
        // below, so it resolves to Code. A new extension must go in the category that should win.
        Add(Video, "mp4", "mkv", "mov", "avi", "wmv", "webm", "m4v", "mpg", "mpeg", "ts", "m2ts", "flv", "3gp");
        Add(Image, "jpg", "jpeg", "png", "gif", "bmp", "tif", "tiff", "webp", "heic", "heif", "raw", "cr2", "cr3", "nef", "arw", "dng", "psd", "svg", "ico");
        Add(Audio, "mp3", "wav", "flac", "aac", "m4a", "ogg", "opus", "wma", "aiff");
        Add(Document, "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "odt", "ods", "odp", "rtf", "txt", "md", "hwp", "hwpx", "epub", "csv", "one", "pst", "ost");
        Add(Archive, "zip", "7z", "rar", "tar", "gz", "tgz", "bz2", "xz", "zst", "cab", "lz", "lzma");
        Add(DiskImage, "iso", "img", "vhd", "vhdx", "vmdk", "vdi", "qcow2", "wim", "esd");
        Add(Program, "exe", "dll", "msi", "msix", "msixbundle", "appx", "sys", "ocx", "so", "dylib", "jar", "apk", "pak", "bin", "dat");
        Add(Code, "cs", "js", "ts", "tsx", "jsx", "py", "java", "kt", "c", "cpp", "h", "hpp", "go", "rs", "rb", "php", "json", "xml", "yaml", "yml", "pdb", "obj", "lib", "o", "a", "class", "wasm", "map");
        Add(System, "log", "etl", "evtx", "tmp", "dmp", "mdmp", "cache", "db", "sqlite", "ldb", "mui", "cat", "manifest", "pf");
        return m;
    }

    /// <summary>
    /// Lower-cased <c>.ext</c> of the name, or empty when there is none
    /// (no dot, only a leading dot, a trailing dot, or an extension longer
    /// than 16 chars).
    /// </summary>
    public static string ExtensionOf(string name)
    {
        var dot = name.LastIndexOf('.');
        // A leading dot (".bashrc") or a trailing dot yields no extension.
        if (dot <= 0 || dot == name.Length - 1) return "";
        var ext = name[dot..];
        // The length includes the dot, so at most 15 characters follow it.
        return ext.Length <= 16 ? ext.ToLowerInvariant() : "";
    }

    /// <summary>category for a <see cref="ExtensionOf"/> value, or <see cref="Other"/> for anything unmapped</summary>
    public static string CategoryOf(string extension) =>
        extension.Length > 0 && Map.TryGetValue(extension, out var category) ? category : Other;
}
