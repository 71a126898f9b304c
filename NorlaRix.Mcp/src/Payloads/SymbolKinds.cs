using NorlaRix.Core.Models;

namespace NorlaRix.Mcp.Payloads;

/// <summary>The kind sets the symbol tools filter and count by, read from <see cref="SymbolKindRules"/>.</summary>
internal static class SymbolKinds
{
    private static readonly SymbolKind[] All = Enum.GetValues<SymbolKind>();

    internal static readonly IReadOnlyCollection<SymbolKind> CallableKinds = All.Where(SymbolKindRules.IsCallable).ToArray();

    internal static readonly IReadOnlyCollection<SymbolKind> TypeKinds =
        All.Where(k => SymbolKindRules.IsTypeScope(k) || SymbolKindRules.CapturesTypeShape(k) || k is SymbolKind.Struct).ToArray();

    /// <summary>What a file's "classes" count: types and modules, namespaces aside.</summary>
    internal static readonly IReadOnlyCollection<SymbolKind> TypeKindsForCount = TypeKinds.Where(k => k != SymbolKind.Namespace).ToArray();
}
