/*
 * Answers a go-to-definition request by looking up the trimmed word in an ISymbolStore and
 * narrowing the hits in stages. Resolve first drops hits whose span covers the caller's own
 * cursor. It then tries a single hit, then a single hit in the calling file, and otherwise returns
 * a sorted, capped ambiguous list. With no hits at all, ResolveFile falls back to matching file
 * stems and then to a reference check. A store exception in either lookup is caught and treated as
 * no results.
 */
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Navigation;

/// <summary>
/// Resolves go-to-definition against the symbol index. A single hit, or a single hit in the
/// calling file, wins. Any other set of hits is returned as ambiguous, ranked by kind
/// (Class before Method), then by path and line. When no definition exists, a file whose stem
/// equals the word is used if it is the only one. Failing that, a word that is referenced
/// somewhere is reported as external.
/// </summary>
public sealed class SymbolNavigator : ISymbolNavigator
{
    private const int MaxTargets = 20;

    /// <summary>
    /// An entry's position in this array is its sort rank in Rank, so type kinds sort ahead of
    /// member kinds.
    /// </summary>
    private static readonly SymbolKind[] KindRank = new[]
    {
        SymbolKind.Class, SymbolKind.Interface, SymbolKind.Struct, SymbolKind.Record, SymbolKind.Enum,
        SymbolKind.Trait, SymbolKind.TypeAlias, SymbolKind.Delegate, SymbolKind.Method, SymbolKind.Function,
        SymbolKind.Constructor, SymbolKind.Property, SymbolKind.Field, SymbolKind.Event, SymbolKind.EnumMember,
    };

    public DefinitionResult Resolve(ISymbolStore store, DefinitionQuery query)
    {
        var word = query.Word?.Trim() ?? string.Empty;
        if (word.Length == 0) return DefinitionResult.Empty;

        var hits = SafeDefinitions(store, word);
        if (hits.Count == 0) return ResolveFile(store, word);

        // Drops hits whose declared span contains the caller's cursor, so invoking the command on
        // a declaration leads elsewhere. If that removes every hit, all hits are kept instead.
        var uniqueish = hits.Where(s => !IsCursorOn(s, query)).ToList();
        if (uniqueish.Count == 0) uniqueish = hits.ToList();

        if (uniqueish.Count == 1)
            return new DefinitionResult(new[] { Target(uniqueish[0]) }, DefinitionEvidence.UniqueInProject);

        var from = query.FromFile;
        if (from is { Length: > 0 })
        {
            // The same-file tie-break applies only when exactly one candidate matches; two or more
            // fall through to the ambiguous list.
            var same = uniqueish.Where(s => SamePath(s.FilePath, from)).ToList();
            if (same.Count == 1)
                return new DefinitionResult(new[] { Target(same[0]) }, DefinitionEvidence.SameFile);
        }

        return new DefinitionResult(
            uniqueish
                .OrderBy(Rank)
                .ThenBy(s => s.FilePath, StringComparer.OrdinalIgnoreCase)
                .ThenBy(s => s.StartLine)
                .Take(MaxTargets)
                .Select(Target)
                .ToList(),
            DefinitionEvidence.Ambiguous);
    }

    private static DefinitionResult ResolveFile(ISymbolStore store, string word)
    {
        // Taking two results is enough to tell a unique stem from a duplicate. The comparison is
        // ordinal, so case must match exactly.
        var byStem = store.GetFiles()
            .Where(f => string.Equals(Path.GetFileNameWithoutExtension(f.FilePath), word, StringComparison.Ordinal))
            .Take(2)
            .ToList();
        if (byStem.Count == 1)
        {
            var f = byStem[0];
            return new DefinitionResult(
                new[] { new DefinitionTarget(Path.GetFileName(f.FilePath), f.FilePath, SymbolKind.Unknown, f.FilePath, 1, 1, string.Empty, true) },
                DefinitionEvidence.FileName);
        }

        if (!Uses(store, word)) return DefinitionResult.Empty;
        return new DefinitionResult(Array.Empty<DefinitionTarget>(), DefinitionEvidence.External);
    }

    private static bool Uses(ISymbolStore store, string word)
    {
        // Asking for one reference only tests existence. A store exception counts as unused, so
        // ResolveFile returns Empty rather than External.
        try { return store.FindReferences(word, 1).Count > 0; }
        catch { return false; }
    }

    private static IReadOnlyList<CodeSymbol> SafeDefinitions(ISymbolStore store, string word)
    {
        try { return store.FindDefinitions(word, 60); }
        catch { return Array.Empty<CodeSymbol>(); }
    }

    private static bool IsCursorOn(CodeSymbol s, DefinitionQuery q)
    {
        // A line of zero or below means there is no cursor position, so no hit is excluded.
        if (q.FromLine <= 0) return false;
        var from = q.FromFile;
        if (from is not { Length: > 0 } || !SamePath(s.FilePath, from)) return false;
        return q.FromLine >= s.StartLine && q.FromLine <= Math.Max(s.StartLine, s.EndLine);
    }

    private static bool SamePath(string indexed, string from)
    {
        if (string.Equals(PathPolicy.JoinKey(indexed), PathPolicy.JoinKey(from), StringComparison.Ordinal)) return true;
        // Falls back to comparing trailing-segment keys. A from path of "C:\repo\src\A.cs" has
        // four segments, so n is 3; a bare "A.cs" gives n = 1 and never matches this way.
        var n = Math.Min(3, SegmentCount(from));
        return n >= 2 && string.Equals(
            PathPolicy.SuffixKey(indexed, n),
            PathPolicy.SuffixKey(from, n),
            StringComparison.Ordinal);
    }

    private static int SegmentCount(string path) => path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).Length;

    private static int Rank(CodeSymbol s)
    {
        var i = Array.IndexOf(KindRank, s.Kind);
        // Kinds missing from KindRank get 15, which places them after every listed kind.
        return i >= 0 ? i : KindRank.Length;
    }

    private static DefinitionTarget Target(CodeSymbol s) =>
        new(s.Name, s.FullName, s.Kind, s.FilePath, s.StartLine, s.EndLine, s.Signature, false);
}
