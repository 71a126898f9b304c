namespace NorlaRix.Core.Models;

/// <summary>An indexed code symbol.</summary>
public sealed record CodeSymbol
{
    /// <summary>Database row ID after persistence.</summary>
    public long Id { get; init; }

    /// <summary>Simple symbol name (e.g. <c>Foo</c>).</summary>
    public required string Name { get; init; }

    /// <summary>Fully qualified name (e.g. <c>Namespace.Type.Foo</c>).</summary>
    public required string FullName { get; init; }

    /// <summary>Symbol kind.</summary>
    public required SymbolKind Kind { get; init; }

    /// <summary>Fully qualified name of the containing type.</summary>
    public string? ContainerFullName { get; init; }

    /// <summary>Source file containing this symbol.</summary>
    public required string FilePath { get; init; }

    /// <summary>First source line (1-based).</summary>
    public required int StartLine { get; init; }

    /// <summary>Last source line (1-based).</summary>
    public required int EndLine { get; init; }

    /// <summary>Method signature, if applicable.</summary>
    public string? Signature { get; init; } = string.Empty;

    /// <summary>Source language this symbol was extracted from.</summary>
    public required string Language { get; init; }

    /// <summary>Attribute names applied to this declaration (e.g. <c>Table</c>, <c>Column</c>, <c>Key</c>, <c>ForeignKey</c>, <c>Index</c>, <c>Owned</c>, <c>BackingField</c>).</summary>
    public IReadOnlyList<string> Annotations { get; init; } = Array.Empty<string>();

    /// <summary>Base types or interfaces of the declaration.</summary>
    public IReadOnlyList<string> BaseTypes { get; init; } = Array.Empty<string>();

    /// <summary>Type names referenced within this symbol (parameters, variables, generics, etc.).</summary>
    public IReadOnlyList<string> UsedTypes { get; init; } = Array.Empty<string>();
}
