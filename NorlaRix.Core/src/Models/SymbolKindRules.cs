/*
 * Groups symbol kinds into overlapping sets, each answered by one predicate.
 */
namespace NorlaRix.Core.Models;

// Lets callers ask structure questions of a kind without listing its values inline.
public static class SymbolKindRules
{
    /// <summary>
    /// Unlike IsTypeScope, this one includes Extension and Namespace but excludes Trait; Record is
    /// in neither set.
    /// </summary>
    public static bool IsTypeOrModule(SymbolKind kind) =>
        kind is SymbolKind.Class or SymbolKind.Interface or SymbolKind.Enum or SymbolKind.Delegate or SymbolKind.Annotation
            or SymbolKind.Extension or SymbolKind.Namespace;

    /// <summary>
    /// Trait counts as a type scope here but not as a type or module.
    /// </summary>
    public static bool IsTypeScope(SymbolKind kind) =>
        kind is SymbolKind.Class or SymbolKind.Interface or SymbolKind.Enum or SymbolKind.Delegate or SymbolKind.Annotation
            or SymbolKind.Trait;

    public static bool IsCallable(SymbolKind kind) =>
        kind is SymbolKind.Method or SymbolKind.Constructor or SymbolKind.Function;

    /// <summary>
    /// Record is included, while Delegate and Annotation are left out.
    /// </summary>
    public static bool CapturesTypeShape(SymbolKind kind) =>
        kind is SymbolKind.Class or SymbolKind.Interface or SymbolKind.Enum or SymbolKind.Record;
}
