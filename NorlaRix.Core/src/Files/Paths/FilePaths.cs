namespace NorlaRix.Core.Files.Paths;

/// <summary>File path helpers shared across the library.</summary>
internal static class FilePaths
{
    /// <summary>Normalize a path to forward slashes (cross-platform consistency).</summary>
    public static string Norm(string path) => path.Replace('\\', '/');

    /// <summary>Just the file name of a forward-slash relative path.</summary>
    public static string LeafName(string relPath)
    {
        int slash = relPath.LastIndexOf('/');
        return slash < 0 ? relPath : relPath[(slash + 1)..];
    }

    /// <summary>
    /// The deepest folder path shared by every entry, as a relative path (no
    /// trailing <c>/</c>); empty when there is no common ground. Used so a
    /// listing renders as <c>runfiles/src/…</c> rather than repeating that
    /// ancestry on every row.
    /// </summary>
    public static string CommonDir(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0)
        {
            return string.Empty;
        }
        // Paths are expected already normalized to '/'; backslashes would leave a path as one
        // segment.
        List<string[]> segments = [.. paths.Select(p => p.Split('/'))];
        int len = segments.Min(s => s.Length);

        // Stop before the entry itself so a single file doesn't make its whole
        // path the "prefix".
        List<string> prefix = [];
        // Stopping at len - 1 means the shortest path's final segment, usually the file name, is
        // never taken as a folder.
        for (int i = 0; i < len - 1; i++)
        {
            string seg = segments[0][i];
            // Ordinal comparison: folders differing only by case count as different and end the
            // shared prefix.
            if (!segments.All(s => string.Equals(s[i], seg, StringComparison.Ordinal)))
            {
                break;
            }
            prefix.Add(seg);
        }
        return string.Join('/', prefix);
    }

    /// <summary><paramref name="path"/> relative to <paramref name="root"/>, or unchanged if outside it.</summary>
    public static string Relative(string path, string root)
        => root.Length == 0 || !path.StartsWith(root + "/", StringComparison.Ordinal)
            ? path
            : path[(root.Length + 1)..];

    /// <summary>
    /// Resolves a caller-supplied path (relative, absolute, or suffix-shaped) to an
    /// indexed file. Exact matches win over suffix matches, which win over a
    /// bare-filename match — otherwise <c>PatientSearch.razor</c> would silently
    /// resolve to a same-named binary under bin/.
    /// </summary>
    public static string? ResolvePath(IReadOnlyList<string> files, string input)
    {
        string n = Norm(input);
        // Comparing the raw input as well as the normalized one lets an exact match still succeed
        // when the stored path uses backslashes.
        return files.FirstOrDefault(f => string.Equals(f, input, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Norm(f), n, StringComparison.OrdinalIgnoreCase))
            ?? files.FirstOrDefault(f => Norm(f).EndsWith("/" + n, StringComparison.OrdinalIgnoreCase))
            ?? files.FirstOrDefault(f => string.Equals(LeafName(Norm(f)), n, StringComparison.OrdinalIgnoreCase));
    }
}
