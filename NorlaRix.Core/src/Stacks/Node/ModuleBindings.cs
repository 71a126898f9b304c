namespace NorlaRix.Core.Stacks.Node;

using System.Text.RegularExpressions;

// Module specifier resolution for the Node contract layer. A client (`fetch`/`axios`/`$fetch`/
// react-query) reaches an endpoint not by naming its literal route but through an imported binding
// or a typed client/queryOptions object; resolving WHICH declaration a consumer's imported
// identifier refers to is this stack's bounded single-hop workspace module resolver — mapping a
// module SPECIFIER a consumer imports to the ACTUAL on-disk SourceFile of that module, parsed once
// per run (SourceScan.Read; no second parse). This merely MAKES a declaration addressable — the
// contract leg does the actual route/shape pairing.
//
// DETECTION ONLY: this parses `import`/`require` binding clauses. A relative specifier (leading `.`)
// resolves against the importing file's directory; any other specifier containing a `/` is matched
// by its path tail against the scanned files; a bare package name never resolves. A single hop,
// never transitive. Never executes anything.
internal static class ModuleBindings
{
    /// <summary>The on-disk extensions a workspace module specifier may resolve to (then a trailing
    /// `/index` + the same set). Kept deliberately small — `.ts`/`.tsx`/`.js` plus the matching
    /// variants a compiled/ESM workspace emits.</summary>
    internal static readonly string[] ModuleExtensions =
    {
        ".ts", ".tsx", ".js", ".jsx", ".mjs", ".cjs", ".vue",
    };

    /// <summary>Index every scanned file by its FULL (absolute, forward-slashed) path → the parsed
    /// <see cref="SourceFile"/>. This does NOT re-parse; it only reads the files' paths. One pass
    /// builds the lookup a consumer's resolved via-path needs to find its owning
    /// <see cref="SourceFile"/> without a second IO pass.</summary>
    public static Dictionary<string, SourceFile> ByPath(IReadOnlyList<SourceFile> files)
    {
        // Case-insensitive keys so a path differing only in letter case still finds its file; a
        // later file with an equal key overwrites the earlier one.
        var map = new Dictionary<string, SourceFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
            map[Abs(f.Path)] = f;
        return map;
    }

    /// <summary>Given a consumer <paramref name="file"/> and an <paramref name="identifier"/> it
    /// references, resolve WHICH sibling module file declares that identifier by walking the
    /// consumer's own `import …from '<spec>'` / `const … = require('<spec>')` clauses: an import's
    /// identifier is matched on its BOUND (local) name (`{ createPlant as makePlant }` → `makePlant`);
    /// a `require(...)` binding is either the whole-module identifier (`const api = require('./x')`)
    /// or a destructured one (`const { createPlant } = require('./x')`). Returns the resolved module
    /// file's path or <c>null</c> when the identifier has no import binding in this file or the
    /// specifier does not resolve to an actually-scanned workspace module (a package import, or a
    /// module file outside the probed extension set).</summary>
    public static string? SourceOf(SourceFile file, string identifier, IReadOnlyDictionary<string, SourceFile> byPath)
    {
        // An empty identifier never matches a binding, so it returns null before any regex work.
        if (identifier.Length == 0)
            return null;
        // Import clauses are tried before require bindings, and the first clause binding the
        // identifier decides, even when its specifier then fails to resolve and null comes back.
        foreach (Match imp in ImportFrom.Matches(file.Text))
            foreach ((string exported, string bound) in ParseClause(imp.Groups["clause"].Value))
                if (string.Equals(bound, identifier, StringComparison.Ordinal))
                    return ResolveModule(file.Path, imp.Groups["spec"].Value, byPath)?.Path;
        foreach (Match req in RequireBinding.Matches(file.Text))
        {
            string clause = req.Groups["clause"].Value.Trim();
            // A destructured require is read with the same name-list parser as an import brace
            // group, so `{ a as b }` binds `b`; a plain require clause must equal the identifier
            // exactly.
            if (clause.StartsWith('{')
                ? ParseNames(clause.Trim('{', '}')).Any(p => string.Equals(p.Bound, identifier, StringComparison.Ordinal))
                : string.Equals(clause, identifier, StringComparison.Ordinal))
                return ResolveModule(file.Path, req.Groups["spec"].Value, byPath)?.Path;
        }
        return null;
    }

    /// <summary>Parse an `import <clause> from '<spec>'` clause text (<c>clause</c> only — the part
    /// between `import` and `from`) into <c>(exported, bound)</c> name pairs: a default's exported
    /// name is the literal marker <c>"default"</c>, a namespace's is <c>"*"</c>; for a named clause
    /// the exported and bound names differ only on an `as` rename.</summary>
    internal static IEnumerable<(string Exported, string Bound)> ParseClause(string clause)
    {
        string rest = clause.Trim();
        int brace = rest.IndexOf('{');
        // The default or namespace part sits before any brace; the trailing comma of `def, { a }`
        // is trimmed so `def` alone remains.
        string head = (brace >= 0 ? rest[..brace] : rest).Trim().TrimEnd(',').Trim();
        if (head.Length > 0)
        {
            if (head.StartsWith('*'))
            {
                // A namespace import with no ` as ` yields nothing, since it binds no local name.
                int asIdx = head.IndexOf(" as ", StringComparison.Ordinal);
                if (asIdx > 0)
                    yield return ("*", head[(asIdx + 4)..].Trim());
            }
            else
            {
                yield return ("default", head);
            }
        }
        if (brace >= 0)
        {
            int end = rest.IndexOf('}', brace);
            // An unclosed brace takes the rest of the clause as the name list rather than failing.
            string names = end > brace ? rest[(brace + 1)..end] : rest[(brace + 1)..];
            foreach (var pair in ParseNames(names))
                yield return pair;
        }
    }

    /// <summary>Parse a brace-group's name list (`createPlant as make, fetchPlant`) into
    /// <c>(exported, bound)</c> pairs: each comma-separated entry is `exported as bound` on a rename,
    /// else both names are the same identifier. A TypeScript `type X` inline-type marker is dropped
    /// — it names a compile-time-only declaration that never appears at a call site.</summary>
    internal static IEnumerable<(string Exported, string Bound)> ParseNames(string names)
    {
        // Empty entries from a trailing comma like `a, b,` are dropped by the split.
        foreach (string raw in names.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string p = raw.Trim();
            if (p.Length == 0 || p.StartsWith("type ", StringComparison.Ordinal))
                continue;
            int asIdx = p.IndexOf(" as ", StringComparison.Ordinal);
            // An entry whose ` as ` sits at position zero is not a rename and falls through to the
            // identifier check, which rejects it.
            if (asIdx > 0)
                yield return (p[..asIdx].Trim(), p[(asIdx + 4)..].Trim());
            else if (IsIdent(p))
                yield return (p, p);
        }
    }

    /// <summary>Resolve a module <paramref name="spec"/> a file imports to the scanned on-disk
    /// <see cref="SourceFile"/> it refers to. A relative specifier (leading <c>.</c>) resolves against
    /// the importing file's directory; any other specifier with a <c>/</c> is matched by the path
    /// after its first segment against the scanned set; a bare package name never resolves.</summary>
    internal static SourceFile? ResolveModule(string fromFile, string spec, IReadOnlyDictionary<string, SourceFile> byPath)
    {
        // A relative specifier goes through the exact-key probe only; it never falls back to the
        // suffix match below.
        if (spec.StartsWith('.'))
            return Probe(Abs(Path.Combine(Path.GetDirectoryName(Abs(fromFile)) ?? string.Empty, spec)), byPath);
        // A monorepo-workspace specifier (`@team/db`, `app/utils/helpers`) — neither node_modules
        // package NOR relative. Match its path-aligned tail against the scanned set (suffix match;
        // first match wins). An unmatched specifier is a genuine package import: skipped.
        int slash = spec.IndexOf('/');
        // A bare name like `lodash` has no slash and never resolves; `@team/db` drops `@team` and
        // matches `db`.
        if (slash < 0)
            return null;
        string sub = Norm(spec[(slash + 1)..]);
        // Dictionary order decides which file wins when several paths end with the same tail, so
        // the pick among duplicates is not stable by path.
        foreach (var (p, sf) in byPath)
        {
            // The leading slash stops `db` from matching a file named `mydb`.
            if (p.EndsWith("/" + sub, StringComparison.OrdinalIgnoreCase))
                return sf;
            foreach (string ext in ModuleExtensions)
                if (p.EndsWith("/" + sub + ext, StringComparison.OrdinalIgnoreCase)
                    || p.EndsWith("/" + sub + "/index" + ext, StringComparison.OrdinalIgnoreCase))
                    return sf;
        }
        return null;
    }

    /// <summary>Resolve a normalised, absolute, extensionless <paramref name="basePath"/> to an
    /// actually-scanned workspace module file: the bare path itself (a specifier already carrying
    /// its extension), then each <see cref="ModuleExtensions"/> variant, then the same variants
    /// reached through a directory <c>index</c> (`./plants` → `plants/index.ts`). Returns
    /// <c>null</c> when nothing the scanner kept matches.</summary>
    private static SourceFile? Probe(string basePath, IReadOnlyDictionary<string, SourceFile> byPath)
    {
        // The bare path is tried first so a specifier already carrying an extension resolves
        // without appending another.
        if (byPath.TryGetValue(basePath, out var direct))
            return direct;
        // For each extension the file form beats the directory index form, and earlier extensions
        // beat later ones: `./a` finds `a.ts` before `a/index.ts` before `a.tsx`.
        foreach (string ext in ModuleExtensions)
        {
            if (byPath.TryGetValue(basePath + ext, out var withExt))
                return withExt;
            if (byPath.TryGetValue(basePath + "/index" + ext, out var index))
                return index;
        }
        return null;
    }

    /// <summary>Forward-slash, no-trailing-slash form; Windows-paths normalise to the same shape a
    /// POSIX spec carries, so a probed/derived path compares equal regardless of the current
    /// platform.</summary>
    internal static string Norm(string p) => p.Replace('\\', '/').TrimEnd('/');

    /// <summary>Forward-slashed absolute path (<see cref="Norm"/> of <c>Path.GetFullPath</c>) — the
    /// one absolute shape used both to key the index and to re-derive an import's resolved-target
    /// path, so the two match exactly.</summary>
    internal static string Abs(string p)
    {
        // When GetFullPath throws on a malformed path, the normalised input is used as is, so it
        // may stay relative and miss the index.
        try { return Norm(Path.GetFullPath(p)); }
        catch { return Norm(p); }
    }

    /// <summary>
    /// ASCII and Unicode letters both count; an entry such as `default` or a quoted name still
    /// passes, but one with spaces or punctuation is dropped.
    /// </summary>
    private static bool IsIdent(string s) =>
        s.Length > 0 && (char.IsLetter(s[0]) || s[0] == '$' || s[0] == '_')
        && s.All(c => char.IsLetterOrDigit(c) || c == '$' || c == '_');

    /// <summary>An ES import-binding statement's `import … from '<spec>'` clause — the
    /// consumer-side form.</summary>
    internal static readonly Regex ImportFrom = new(
        @"import\s+(?<clause>[^;'""]+?)\s+from\s*['""](?<spec>[^'""]+)['""]",
        RegexOptions.Compiled);

    /// <summary>A `const`/`let`/`var … = require('<spec>')` binding statement — either whole-module
    /// (`const api = require('./api-client')`) or destructured
    /// (`const { createPlant } = require('./api-client')`).</summary>
    private static readonly Regex RequireBinding = new(
        @"\b(?:const|let|var)\s+(?<clause>\w+|\{[^}]*\})\s*=\s*require\s*\(\s*['""](?<spec>[^'""]+)['""]\s*\)",
        RegexOptions.Compiled);
}
