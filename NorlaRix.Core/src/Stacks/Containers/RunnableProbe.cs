/*
 * Decides whether a folder can be run. A manifest that declares itself runnable wins first.
 * Failing that, each manifest's ecosystem picks a check for files under root, and the first
 * positive verdict is returned. File-system exceptions inside the checks are swallowed, so an
 * unreadable folder yields RunnableVerdict.No instead of throwing.
 */
namespace NorlaRix.Core.Stacks.Containers;

/// <summary>
/// Is this folder something anyone could RUN? Covers the structural conventions the manifests
/// alone can't express: PHP front controllers, Python entry modules, Dart entry files,
/// Rust's src/main.rs and Go's `package main`.
/// </summary>
internal static class RunnableProbe
{
    public static RunnableVerdict Evaluate(string root, IReadOnlyList<ManifestFacts> manifests)
    {
        foreach (var m in manifests)
            if (m.Runnable)
                return new RunnableVerdict(true, ContainerEvidence.Structural, m.RunnableReason ?? "declared runnable");

        // This is a separate pass, so a declared-runnable manifest later in the list still beats a
        // convention hit from an earlier one.
        foreach (var m in manifests)
        {
            // Ecosystems without a case here, and duplicates that repeat a check, add nothing new.
            var verdict = m.Ecosystem switch
            {
                ManifestEcosystem.Php => Php(root),
                ManifestEcosystem.Python => Python(root),
                ManifestEcosystem.Dart => Dart(root),
                ManifestEcosystem.Rust => Rust(root),
                ManifestEcosystem.Go => Go(root),
                _ => RunnableVerdict.No,
            };
            if (verdict.Runnable) return verdict;
        }
        return RunnableVerdict.No;
    }

    private static RunnableVerdict Php(string root)
    {
        // The files are tried in this order, and the first one found supplies the reason.
        foreach (var (file, reason) in new[]
                 { ("artisan", "artisan console entry point"), ("public/index.php", "public/index.php front controller"), ("index.php", "index.php front controller") })
            if (Exists(root, file)) return new RunnableVerdict(true, ContainerEvidence.Convention, reason);
        return RunnableVerdict.No;
    }

    private static RunnableVerdict Python(string root)
    {
        if (Exists(root, "manage.py")) return new RunnableVerdict(true, ContainerEvidence.Convention, "manage.py");
        try
        {
            // Only direct subfolders are searched; a folder "app" holding __main__.py reports
            // "app/__main__.py".
            foreach (var dir in Directory.EnumerateDirectories(root))
                if (File.Exists(Path.Combine(dir, "__main__.py")))
                    return new RunnableVerdict(true, ContainerEvidence.Convention, Path.GetFileName(dir) + "/__main__.py");
        }
        catch { }
        return RunnableVerdict.No;
    }

    /// <summary>
    /// A Dart package is runnable with lib/main.dart OR any root bin/*.dart.
    /// Library-only Dart stays NON-runnable.
    /// </summary>
    private static RunnableVerdict Dart(string root)
    {
        if (Exists(root, "lib/main.dart")) return new RunnableVerdict(true, ContainerEvidence.Convention, "pubspec.yaml + lib/main.dart");
        try
        {
            var bin = Path.Combine(root, "bin");
            // Only .dart files directly in bin count, not ones in nested folders.
            if (Directory.Exists(bin) && Directory.EnumerateFiles(bin, "*.dart").Any())
                return new RunnableVerdict(true, ContainerEvidence.Convention, "pubspec.yaml + bin/*.dart");
        }
        catch { }
        return RunnableVerdict.No;
    }

    private static RunnableVerdict Rust(string root) =>
        // src/main.rs is the default binary target; src/bin/*.rs deliberately does NOT count.
        Exists(root, "src/main.rs") ? new RunnableVerdict(true, ContainerEvidence.Convention, "src/main.rs") : RunnableVerdict.No;

    private static RunnableVerdict Go(string root)
    {
        // At most 60 files are read: top-level .go files first, then those directly inside each
        // cmd/<name> folder.
        try
        {
            // Top-level .go files and cmd/<name>/*.go; the first `package` line of a file decides.
            foreach (var file in Directory.EnumerateFiles(root, "*.go", SearchOption.TopDirectoryOnly)
                         .Concat(Directory.EnumerateDirectories(root).Where(d => Path.GetFileName(d) == "cmd")
                             .SelectMany(Directory.EnumerateDirectories).SelectMany(d => Directory.EnumerateFiles(d, "*.go", SearchOption.TopDirectoryOnly)))
                         .Take(60))
            {
                // Only the first 30 lines are read, so a package clause further down is never
                // seen.
                foreach (var line in File.ReadLines(file).Take(30))
                {
                    var t = line.TrimStart();
                    if (!t.StartsWith("package ", StringComparison.Ordinal)) continue;
                    // A non-main package line ends that file's reading, and the search moves on to
                    // the next file.
                    if (t["package ".Length..].Trim() != "main") break;
                    return new RunnableVerdict(true, ContainerEvidence.Structural, "package main in " + Path.GetFileName(file));
                }
            }
        }
        catch { }
        return RunnableVerdict.No;
    }

    private static bool Exists(string root, string relative)
    {
        // Relative paths are written with "/" and converted to the platform separator; any
        // exception counts as not found.
        try { return File.Exists(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))); } catch { return false; }
    }
}
