using NorlaRix.Core.Models;

namespace NorlaRix.Core.Relationships.Graph;

/// <summary>
/// Naming rules in one place, because the matcher and the reconcile pass have to agree: a symbol's
/// display name must strip its generic suffix, and "what a symbol is" must exclude namespaces and
/// modules.
/// </summary>
internal static class GraphNames
{
    /// <summary>
    /// The display name of a symbol: its simple name, with any generic suffix removed.
    /// A name such as <c>List&lt;T&gt;</c> becomes <c>List</c>, which is how a reference site
    /// is written.
    /// </summary>
    public static string SimpleName(string fullName)
    {
        // The backslash is a separator too, so "A\B<T>" gives "B", and a generic suffix is cut at
        // the first '<': "Dictionary<K,V>" gives "Dictionary".
        int dot = fullName.LastIndexOfAny(['.', '\\']);
        string simple = dot < 0 ? fullName : fullName[(dot + 1)..];
        int tick = simple.IndexOf('<');
        return tick < 0 ? simple : simple[..tick];
    }

    /// <summary>
    /// Whether a kind is something the reconcile pass should match against. <c>Namespace</c> and
    /// <c>Module</c> are deliberately excluded: a heuristic reference site can or does name a
    /// namespace (<c>DataTable</c> resolving to <c>System.Data</c>) and that must not attribute an
    /// edge to it.
    /// </summary>
    public static bool IsClassLike(SymbolKind kind) => kind
        is SymbolKind.Class or SymbolKind.Interface or SymbolKind.Struct
        or SymbolKind.Record or SymbolKind.Trait;

    /// <summary>
    /// Normalize a route or URI for comparison: drop the query string, then blank out any segment
    /// that is a parameter (<c>:id</c>, <c>{id}</c>, or <c>*</c>) so parameter names don't matter.
    /// </summary>
    public static string NormalizeRoute(string route)
    {
        var parts = route.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(p =>
            {
                int q = p.IndexOf('?');
                return q < 0 ? p : p[..q];
            })
            .Where(p => p.Length > 0)
            .Select(p => (p[0] is ':' or '{') || p == "*" ? "*" : p.ToLowerInvariant());
        return "/" + string.Join('/', parts);
    }
}
