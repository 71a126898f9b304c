using NorlaRix.Core.Common;

namespace NorlaRix.Core.Files.Dependencies.Resolution;

/// <summary>
/// Maps a module specifier to a resolved repo-relative path. <b>This layer is a name layer: it
/// neither asks <c>node_modules</c> nor reads a manifest.</b> A specifier is resolved to its
/// node by **path matching only** — relative (<c>./x</c>/<c>../x</c>), Python dot-relative
/// (<c>.x</c>/<c>..x</c>), or <c>~/x</c> / <c>@/x</c> / <c>#/x</c> matched by a unique path
/// suffix. A bare npm package (<c>react</c>, <c>@nestjs/common</c>) resolves to <b>nothing</b>:
/// it has no file here, so promising a target would be a dishonest claim.
/// </summary>
internal static class ModuleSpecifierResolver
{
    private static readonly string[] ModuleExtensions =
    [
        ".ts", ".tsx", ".mts", ".cts", ".js", ".jsx", ".mjs", ".cjs",
        ".vue", ".svelte", ".py", ".pyi",
    ];

    private static readonly string[] PackageIndexNames = ["index", "__init__"];

    // Looks one resolved path up in the file map under its PathPolicy.JoinKey form.
    private static string? ResolveCandidate(string candidate, IReadOnlyDictionary<string, string> fileByKey) =>
        fileByKey.GetValueOrDefault(PathPolicy.JoinKey(candidate));

    /// <summary>
    /// Resolves a module specifier to one repo-relative path — relative specifiers
    /// (<c>"./journal"</c>, <c>"../shared/state"</c>), Python dot-relative specifiers
    /// (<c>".journal"</c>, <c>"..shared.state"</c>), and <c>~/</c>-, <c>@/</c>- or
    /// <c>#/</c>-aliased modules matched by path suffix. null for bare packages, HTTP URLs,
    /// PHP namespaces, and anything without exactly one file.
    /// </summary>
    /// <param name="fileByKey">
    /// Project files keyed by their <b>JoinKey</b> form.
    /// </param>
    public static string? Resolve(
        string specifier,
        string fromFile,
        IReadOnlyDictionary<string, string> fileByKey)
    {
        var spec = specifier.Trim();
        var fromDirectory = Path.GetDirectoryName(fromFile);
        // A file at the repo root has no directory, so nothing resolves from it, even relative
        // specifiers.
        if (string.IsNullOrEmpty(fromDirectory))
        {
            return null;
        }

        string baseCandidate;
        if (spec.StartsWith("./", StringComparison.Ordinal) || spec.StartsWith("../", StringComparison.Ordinal)
            || spec is "." or "..")
        {
            baseCandidate = Path.Combine(fromDirectory, spec);
        }
        else if (spec.Length > 0 && spec[0] == '.')
        {
            // Python dot-relative specifiers: '.' is the current package, and each extra leading
            // dot steps one package level up. Dots inside the dotted tail map to directory
            // separators. Vue/Svelte imports always carry a './' or '../' prefix, which the
            // branch above already claims.
            var ups = 0;
            while (ups < spec.Length && spec[ups] == '.')
            {
                ups++;
            }

            // ".x" has one dot, so no step up; "..x" gives one "../", which is why ups-1 is used.
            var above = string.Concat(Enumerable.Repeat(".." + Path.DirectorySeparatorChar, ups - 1));
            // "..shared.state" becomes "../shared/state" under the importing file's directory.
            var below = spec[ups..].Replace('.', Path.DirectorySeparatorChar);
            baseCandidate = Path.Combine(fromDirectory, above + below);
        }
        else if (spec.Length > 2 && spec[0] is '~' or '@' or '#' && spec[1] == '/')
        {
            // Framework/tooling aliases, all matched by unique path suffix:
            // - '~/' Nuxt alias     ('~/stores/journal' → stores/journal.ts)
            // - '@/' common alias   ('@/views/X' → views/X.vue)
            // - '#/' imports alias  ('#/stores/journal')
            return UniqueBySuffix(spec[2..], fileByKey);
        }
        else
        {
            return null;
        }

        // An exact key is tried first, so an import that already has an extension, or names a real
        // file, wins over extension guessing.
        var direct = ResolveCandidate(baseCandidate, fileByKey);
        if (direct is not null)
        {
            return direct;
        }

        // No extension: try each module-file extension.
        foreach (var ext in ModuleExtensions)
        {
            // Extensions are tried in array order, so with both x.ts and x.js the .ts file wins.
            var root = ResolveCandidate(baseCandidate + ext, fileByKey);
            if (root is not null) { return root; }
        }

        // Package directory: './dir' → './dir/index' or './dir/__init__'.
        foreach (var index in PackageIndexNames)
        {
            foreach (var ext in ModuleExtensions)
            {
                var pkg = ResolveCandidate(Path.Combine(baseCandidate, index + ext), fileByKey);
                if (pkg is not null) { return pkg; }
            }
        }
        return null;
    }

    /// <summary>
    /// Resolves an alias import (<c>~/…</c> Nuxt, <c>@/…</c> common, <c>#/…</c> package imports)
    /// by path SUFFIX: a file whose repo-relative path ends with the specifier's tail — with or
    /// without an extension, or under an <c>index</c> file — wins, but only when it is the
    /// unique such file (ties are ambiguity, not a guess).
    /// </summary>
    private static string? UniqueBySuffix(
        string tail, IReadOnlyDictionary<string, string> fileByKey)
    {
        // The leading slash anchors to a whole segment, so "journal" never matches "myjournal.ts".
        var needle = "/" + tail.Replace('\\', '/').Trim('/');
        string? found = null;
        foreach (var (key, file) in fileByKey)
        {
            if (key.EndsWith(needle, StringComparison.Ordinal)
                || ModuleExtensions.Any(e => key.EndsWith(needle + e, StringComparison.Ordinal))
                || ModuleExtensions.Any(e => key.EndsWith(needle + "/index" + e, StringComparison.Ordinal)))
            {
                if (found is not null)
                {
                    // A second hit of any form, exact, extension or index, means ambiguity and
                    // returns null right away.
                    return null;
                }

                found = file;
            }
        }

        return found;
    }
}
