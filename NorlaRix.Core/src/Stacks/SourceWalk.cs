using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// Walks a directory tree and reads the source files an extractor mines, within caps on the size of
/// one file, the total bytes read, the number of files and the depth of the walk.
/// </summary>
internal static class SourceWalk
{
    /// <summary>
    /// This is compared with the character count of the decoded text.
    /// </summary>
    private const int MaxFileBytes = 500_000;
    private const long MaxTotalBytes = 60_000_000;

    public static IReadOnlyList<ScannedFile> Read(
        string root, IReadOnlyCollection<string> extensions,
        IReadOnlyCollection<string>? extraIgnore = null, int maxFiles = 2500, int maxDepth = 8,
        IReadOnlyCollection<string>? skip = null)
    {
        var files = Files(root, extensions, extraIgnore, maxFiles, maxDepth, skip);
        var result = new List<ScannedFile>(files.Count);
        long total = 0;
        foreach (var path in files)
        {
            string text = SafeRead(path);
            // Missing or unreadable files come back empty and are dropped here. Oversized files
            // are skipped whole, not truncated.
            if (text.Length > MaxFileBytes || text.Length == 0) continue;
            result.Add(new ScannedFile(path, text));
            total += text.Length;
            // The cap is tested after adding, so the file that crosses it is kept. The total can
            // exceed the cap by up to one file's length.
            if (total >= MaxTotalBytes) break;
        }
        return result;
    }

    /// <summary>Enumerate only, without reading.</summary>
    public static IReadOnlyList<string> Files(
        string root, IReadOnlyCollection<string> extensions,
        IReadOnlyCollection<string>? extraIgnore = null, int maxFiles = 2500, int maxDepth = 8,
        IReadOnlyCollection<string>? skip = null)
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return result;
        // With no extra names, the shared base set is used directly; otherwise a new
        // case-insensitive set is built.
        var ignore = extraIgnore == null ? BaseIgnore : new HashSet<string>(BaseIgnore.Concat(extraIgnore), StringComparer.OrdinalIgnoreCase);

        // Breadth first, so that when the walk does reach the cap (maxFiles on a big repo) the sample
        // is a spread across directories and not one subtree enumerated while the rest is ignored.
        var queue = new Queue<(string Dir, int Depth)>();
        queue.Enqueue((root, 0));
        while (queue.Count > 0 && result.Count < maxFiles)
        {
            var (dir, depth) = queue.Dequeue();
            foreach (var file in SafeFiles(dir))
            {
                if (!Matches(file, extensions, skip)) continue;
                result.Add(file);
                if (result.Count >= maxFiles) break;
            }
            // Files in a directory at maxDepth are still collected; only its subdirectories are
            // not queued. With the root at depth 0 and maxDepth 8, nine levels are read.
            if (depth >= maxDepth) continue;
            foreach (var sub in SafeDirs(dir))
            {
                string name = Path.GetFileName(sub);
                // Any name beginning with a dot is skipped here, so the dotted entries in the
                // ignore set never need to match.
                if (name.StartsWith('.') || ignore.Contains(name)) continue;
                if (NorlaRix.Core.Common.VendorDirs.IsVendoredPackagesDir(sub)) continue;
                queue.Enqueue((sub, depth + 1));
            }
        }
        return result;
    }

    /// <summary>A file is a candidate when its extension is one we mine AND its name contains none of
    /// the `skip` fragments.</summary>
    private static bool Matches(string path, IReadOnlyCollection<string> extensions, IReadOnlyCollection<string>? skip)
    {
        string name = Path.GetFileName(path);
        if (skip != null)
        {
            // Skip fragments are checked first and match anywhere in the file name, ignoring case.
            foreach (var s in skip)
                if (name.Contains(s, StringComparison.OrdinalIgnoreCase)) return false;
        }
        // Path.GetExtension returns the last extension with its dot, so entries must look like
        // ".ts", and "a.d.ts" yields ".ts".
        string ext = Path.GetExtension(path);
        foreach (var e in extensions)
            if (string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public static string SafeRead(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : string.Empty; }
        catch { return string.Empty; }
    }

    private static IEnumerable<string> SafeFiles(string dir)
    {
        // A directory that cannot be listed contributes nothing instead of stopping the walk.
        try { return Directory.EnumerateFiles(dir); } catch { return Array.Empty<string>(); }
    }

    private static IEnumerable<string> SafeDirs(string dir)
    {
        try { return Directory.EnumerateDirectories(dir); } catch { return Array.Empty<string>(); }
    }

    private static readonly HashSet<string> BaseIgnore = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", "bin", "obj", "dist", "build", "out", "coverage", "vendor", "venv",
        "__pycache__", "tmp", ".git", ".svn", ".hg", ".idea", ".vs", ".vscode",
    };
}
