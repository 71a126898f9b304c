using NorlaRix.Core.Models;

namespace NorlaRix.Core.Indexing;

/// <summary>
/// Synthetic file-level symbols for scripting languages with no named unit wrapping their definitions.
/// <para>
/// Scripts are often written with functions and classes declared directly at the top level, with no namespace to
/// carry them. Synthesising one module symbol per file gives a top-level function or variable the same container a
/// namespace gives its peers in a namespaced language, and lets a caller ask "what is in this script?" by name.
/// </para>
/// </summary>
public static class ModuleScope
{
    /// <summary>Distinguishes a module symbol from a class or function that happens to share a file's basename.</summary>
    public const string Prefix = "@file:";

    public static string FullNameFor(string filePath) => Prefix + Path.GetFullPath(filePath).Replace('\\', '/');

    public static bool IsModule(string fullName) =>
        fullName is not null && fullName.StartsWith(Prefix, StringComparison.Ordinal);

    public static string DisplayNameOf(string fullName) =>
        IsModule(fullName) ? Path.GetFileName(fullName[Prefix.Length..]) : fullName;

    public static CodeSymbol SymbolFor(string filePath, string language) => new()
    {
        Name = Path.GetFileName(filePath),
        FullName = FullNameFor(filePath),
        Kind = SymbolKind.File,
        FilePath = filePath,
        StartLine = 1,
        EndLine = 1,
        Language = language,
        Signature = "(file scope)",
    };
}
