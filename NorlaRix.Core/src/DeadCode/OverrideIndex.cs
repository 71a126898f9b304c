using NorlaRix.Core.Models;

namespace NorlaRix.Core.DeadCode;

/// <summary>
/// Separates a genuine "dead code" finding from a member that is satisfied by dynamic dispatch — an
/// overriding member on a type ("descendant") that itself
/// extends/inherits an abstract base or interface type, even when that base type is declared in a
/// different file (the usual cross-file interface-implementation case).
///
/// <para>
/// "Never called" only says no resolved call site mentions the symbol's own name; a dynamically
/// dispatched method is invoked through the *base*, resolves to a different same-named
/// declaration, and so is a false positive unless the report can tell those apart. Base types are
/// matched by simple name with no namespace resolution, mirroring how name-based call resolution
/// itself works.
/// </para>
/// </summary>
internal sealed class OverrideIndex
{
    private readonly Dictionary<string, List<string>> _typeFullNamesBySimpleName;
    private readonly Dictionary<string, HashSet<string>> _baseNamesByType;
    private readonly Dictionary<string, HashSet<string>> _memberNamesByType;

    /// <summary>An index that marks nothing as a potential override.</summary>
    public static readonly OverrideIndex Empty = new(
        new Dictionary<string, List<string>>(),
        new Dictionary<string, HashSet<string>>(),
        new Dictionary<string, HashSet<string>>());

    private OverrideIndex(
        Dictionary<string, List<string>> typeFullNamesBySimpleName,
        Dictionary<string, HashSet<string>> baseNamesByType,
        Dictionary<string, HashSet<string>> memberNamesByType)
    {
        _typeFullNamesBySimpleName = typeFullNamesBySimpleName;
        _baseNamesByType = baseNamesByType;
        _memberNamesByType = memberNamesByType;
    }

    /// <summary>Indexes type bases and their member names from an already-loaded symbol list.</summary>
    public static OverrideIndex Build(IReadOnlyList<CodeSymbol> symbols)
    {
        var typeFullNamesBySimpleName = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var baseNamesByType = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var memberNamesByType = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        foreach (var s in symbols)
        {
            if (SymbolKindRules.IsTypeScope(s.Kind))
            {
                // A full name seen again (e.g. partial declarations) is added to the simple-name
                // list only once. Its bases below still accumulate from every declaration.
                if (!baseNamesByType.TryGetValue(s.FullName, out var bases))
                {
                    baseNamesByType[s.FullName] = bases = new HashSet<string>(StringComparer.Ordinal);
                    // Same-named types in different namespaces share one list, so a base name
                    // resolves to all of them.
                    if (!typeFullNamesBySimpleName.TryGetValue(s.Name, out var byName))
                        typeFullNamesBySimpleName[s.Name] = byName = new List<string>();
                    byName.Add(s.FullName);
                }
                foreach (var baseType in s.BaseTypes)
                    bases.Add(SimpleName(baseType));
            }
            else if (s.Kind is SymbolKind.Method or SymbolKind.Function)
            {
                var container = s.ContainerFullName;
                // Container-less functions are never indexed as members, and IsPotentialOverride
                // returns false for them.
                if (container is null) continue;
                if (!memberNamesByType.TryGetValue(container, out var members))
                    memberNamesByType[container] = members = new HashSet<string>(StringComparer.Ordinal);
                members.Add(s.Name);
            }
        }

        return new OverrideIndex(typeFullNamesBySimpleName, baseNamesByType, memberNamesByType);
    }

    /// <summary>
    /// Whether <paramref name="member"/> is a member whose name is also declared on a type reached by
    /// walking its container's inheritance chain — i.e. a plausible implementation of an abstract
    /// base/interface method, which the call-resolution index then (wrongly) reports as dead. Walks
    /// transitively, so an abstract grandparent's method also counts.
    /// </summary>
    public bool IsPotentialOverride(CodeSymbol member)
    {
        var container = member.ContainerFullName;
        // A container with no indexed type declaration has no bases to walk.
        if (container is null || !_baseNamesByType.ContainsKey(container)) return false;

        // The container is seeded as visited so its own members are never matched, since the
        // member would always find itself. It also makes inheritance cycles terminate.
        var visited = new HashSet<string>(StringComparer.Ordinal) { container };
        var queue = new Queue<string>();
        EnqueueBases(container, queue, visited);

        while (queue.Count > 0)
        {
            var type = queue.Dequeue();
            // Matching is by name only and parameter lists are not compared, so any same-named
            // overload on a base counts.
            if (_memberNamesByType.TryGetValue(type, out var members) && members.Contains(member.Name))
                return true;
            EnqueueBases(type, queue, visited);
        }
        return false;
    }

    /// <summary>Simple name of a possibly-generic/qualified type reference: <c>Foo/bar</c> → <c>bar</c>.</summary>
    private static string SimpleName(string typeName)
    {
        var t = typeName;
        var generic = t.IndexOf('<');
        // Checked with > 0 so a name starting with '<' is not cut to empty. Example:
        // "Base.IRepo<T>" becomes "Base.IRepo", then "IRepo".
        if (generic > 0) t = t[..generic];
        // Also strips namespace separators: "App\\Contracts\\Repo" becomes "Repo" and "ns::Base"
        // becomes "Base".
        var sep = t.LastIndexOfAny(new[] { '.', '\\', '/', ':' });
        return sep < 0 ? t : t[(sep + 1)..];
    }

    private void EnqueueBases(string typeFullName, Queue<string> queue, HashSet<string> visited)
    {
        if (!_baseNamesByType.TryGetValue(typeFullName, out var bases)) return;
        foreach (var baseName in bases)
        {
            // Bases not declared in the corpus, such as library interfaces, are skipped, so their
            // implementations are not exempted here.
            if (!_typeFullNamesBySimpleName.TryGetValue(baseName, out var resolved)) continue;
            foreach (var t in resolved)
                if (visited.Add(t)) queue.Enqueue(t);
        }
    }
}
