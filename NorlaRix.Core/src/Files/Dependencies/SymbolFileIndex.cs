using NorlaRix.Core.Models;

namespace NorlaRix.Core.Files.Dependencies;

/// <summary>
/// Shared symbol→file lookups for indexer passes and infrastructure edges.
/// </summary>
internal sealed class SymbolFileIndex
{
    private readonly Dictionary<string, CodeSymbol> _byFull;
    private readonly Dictionary<string, List<CodeSymbol>> _byName;
    private readonly HashSet<string> _files;

    public SymbolFileIndex(IReadOnlyList<CodeSymbol> symbols, HashSet<string> files)
    {
        _files = files;
        _byFull = new Dictionary<string, CodeSymbol>(StringComparer.Ordinal);
        foreach (var symbol in symbols)
        {
            // With a repeated qualified name the first symbol wins and later ones are ignored.
            _byFull.TryAdd(symbol.FullName, symbol);
        }

        _byName = symbols.GroupBy(s => s.Name, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
    }

    /// <summary>Project file path in scope for the current run.</summary>
    public string? InScope(string? filePath) =>
        filePath is { } p && _files.Contains(p) ? p : null;

    /// <summary>File containing the symbol with this qualified name.</summary>
    public string? FileOf(string? fullName)
    {
        if (fullName is null || !_byFull.TryGetValue(fullName, out var symbol) || !_files.Contains(symbol.FilePath))
        {
            return null;
        }

        return symbol.FilePath;
    }

    /// <summary>File defining the type a property or return annotation mentions.</summary>
    public string? FileOfType(string written, string fromFile)
    {
        // Several in-scope files can define the same simple name; proximity picks one, and a tie
        // or no candidate gives null.
        var matches = _byName.GetValueOrDefault(SimpleName(written))?
            .Where(d => IsClassLike(d.Kind))
            .Select(d => InScope(d.FilePath))
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return matches is null ? null : Resolution.FileProximity.Nearest(matches, fromFile);
    }

    /// <summary>Generic stripped, qualifier dropped, nullable/array erased.</summary>
    public static string SimpleName(string type)
    {
        var value = type;
        var generic = value.IndexOf('<');
        if (generic >= 0)
        {
            // "List<Foo>" becomes "List": the outer generic type is looked up, not its argument.
            value = value[..generic];
        }

        // Nullable and array markers are dropped; the element type is what is looked up.
        value = value.TrimEnd('?', '[', ']', ' ');
        // "Ns.Foo[]?" → "Ns.Foo" → "Foo".
        var dot = value.LastIndexOf('.');
        if (dot >= 0)
        {
            value = value[(dot + 1)..];
        }

        return value.Trim();
    }

    private static bool IsClassLike(SymbolKind kind) =>
        kind is SymbolKind.Class or SymbolKind.Struct or SymbolKind.Interface or SymbolKind.Enum
            or SymbolKind.Record or SymbolKind.Trait;
}
