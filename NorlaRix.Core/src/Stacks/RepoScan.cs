using NorlaRix.Core.Common;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// A bounded, shallow scan of the repo tree — enumerated once and then matched
/// against globs, rather than one directory listing per glob. Unreadable
/// directories are simply skipped and the whole thing is capped.
/// </summary>
public sealed class RepoScan
{
    /// <summary>
    /// Caps only the shallow pass. Deep manifests are added on top, so the list can reach MaxFiles
    /// + MaxManifests, 6400 paths.
    /// </summary>
    private const int MaxFiles = 6000;
    private const int MaxDepth = 3;

    // Package manifests go deeper: .NET source sits under src/<project>/ and a
    // build tree under artifacts/, well beyond the shallow MaxDepth. Those
    // manifests are collected in a second pass (CollectDeepManifests), bounded
    // by type and count so the budget MaxDepth was sized around is unaffected.
    private const int ManifestMaxDepth = 8;
    private const int MaxManifests = 400;

    public string Root { get; }
    private readonly List<string> _files = new();

    /// <summary>
    /// Breadth-first, so when MaxFiles is hit it is the deeper directories that lose files. The
    /// root is depth 0, and directories at MaxDepth are listed but not descended into.
    /// </summary>
    public RepoScan(string root)
    {
        Root = root;
        var queue = new Queue<(string dir, int depth)>();
        queue.Enqueue((root, 0));
        while (queue.Count > 0 && _files.Count < MaxFiles)
        {
            var (dir, depth) = queue.Dequeue();
            // This break stops partway through a directory; the while condition then ends the
            // whole scan.
            foreach (var f in SafeFiles(dir)) { _files.Add(f); if (_files.Count >= MaxFiles) break; }
            if (depth >= MaxDepth) continue;
            foreach (var d in SafeDirs(dir))
            {
                var name = Path.GetFileName(d);
                // Hidden, build-output, dependency and vendored package directories are never
                // queued, so nothing beneath them is listed.
                if (name.StartsWith('.') || Ignore.Contains(name) || VendorDirs.IsVendoredPackagesDir(d)) continue;
                queue.Enqueue((d, depth + 1));
            }
        }
        CollectDeepManifests();
    }

    /// <summary>Deep second pass for package manifests only — see ManifestMaxDepth.</summary>
    private void CollectDeepManifests()
    {
        // Starts from the shallow-pass paths and compares case-insensitively, so a path is never
        // added to _files twice.
        var seen = new HashSet<string>(_files, StringComparer.OrdinalIgnoreCase);
        var found = 0;
        var queue = new Queue<(string dir, int depth)>();
        queue.Enqueue((Root, 0));
        while (queue.Count > 0 && found < MaxManifests)
        {
            var (dir, depth) = queue.Dequeue();
            // The shallow pass already took everything up to MaxDepth.
            if (depth > MaxDepth)
                foreach (var f in SafeFiles(dir))
                    if (IsManifest(f) && seen.Add(f)) { _files.Add(f); if (++found >= MaxManifests) break; }
            // Directories at ManifestMaxDepth are still searched for manifests but not descended
            // into.
            if (depth >= ManifestMaxDepth) continue;
            foreach (var d in SafeDirs(dir))
            {
                var name = Path.GetFileName(d);
                // The same filter as the shallow pass, so the deep pass never enters a directory
                // the shallow pass skipped.
                if (name.StartsWith('.') || Ignore.Contains(name) || VendorDirs.IsVendoredPackagesDir(d)) continue;
                queue.Enqueue((d, depth + 1));
            }
        }
    }

    private static readonly HashSet<string> Ignore = new(StringComparer.OrdinalIgnoreCase)
        { "node_modules", "bin", "obj", "dist", "build", "out", "target", "vendor", "venv", "__pycache__", "coverage", "tmp" };

    private static readonly HashSet<string> ManifestNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "package.json", "composer.json", "pom.xml", "build.gradle", "build.gradle.kts",
        "settings.gradle", "settings.gradle.kts", "libs.versions.toml", "build.sbt", "build.sc",
        "requirements.txt", "pyproject.toml", "setup.py", "setup.cfg", "Pipfile", "poetry.lock",
        "go.mod", "Cargo.toml", "Gemfile", "pubspec.yaml", "CMakeLists.txt",
        "Directory.Build.props", "Directory.Packages.props",
    };

    /// <summary>
    /// Matched case-insensitively by extension; ".props" already covers the two named props files.
    /// </summary>
    private static readonly string[] ManifestExtensions = { ".csproj", ".fsproj", ".vbproj", ".vcxproj", ".sln", ".slnx", ".props", ".gemspec" };

    private static bool IsManifest(string path) =>
        ManifestNames.Contains(Path.GetFileName(path)) ||
        ManifestExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public bool Any(string glob) => _files.Any(f => Match(f, glob));
    public int Count(params string[] globs) => _files.Count(f => globs.Any(g => Match(f, g)));

    /// <summary>Concatenated contents of the first files matching a *.ext glob, capped.</summary>
    public string Read(string glob, int cap = 16)
    {
        var sb = new System.Text.StringBuilder();
        var n = 0;
        foreach (var f in _files)
            if (Match(f, glob)) { sb.Append(SafeRead(f)).Append('\n'); if (++n >= cap) break; }
        return sb.ToString();
    }

    /// <summary>Each file matching a *.ext glob paired with its content, capped.</summary>
    public IReadOnlyList<(string path, string content)> ReadEach(string glob, int cap = 16)
    {
        var sb = new List<(string, string)>();
        foreach (var f in _files)
            if (Match(f, glob)) { sb.Add((f, SafeRead(f))); if (sb.Count >= cap) break; }
        return sb;
    }

    /// <summary>
    /// A "*." glob is a case-insensitive suffix test keeping the dot ("*.json" tests ".json"). Any
    /// other glob must equal the whole file name, so "a*" or "src/x.json" never match.
    /// </summary>
    private static bool Match(string path, string glob)
    {
        var name = Path.GetFileName(path);
        return glob.StartsWith("*.", StringComparison.Ordinal)
            ? name.EndsWith(glob[1..], StringComparison.OrdinalIgnoreCase)
            : string.Equals(name, glob, StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<string> SafeFiles(string dir) { try { return Directory.EnumerateFiles(dir); } catch { return Array.Empty<string>(); } }
    private static IEnumerable<string> SafeDirs(string dir) { try { return Directory.EnumerateDirectories(dir); } catch { return Array.Empty<string>(); } }
    /// <summary>
    /// Missing or unreadable files read as an empty string instead of throwing.
    /// </summary>
    private static string SafeRead(string path) { try { return File.Exists(path) ? File.ReadAllText(path) : string.Empty; } catch { return string.Empty; } }
}
