
namespace NorlaRix.Core.Models;

/// <summary>
/// The complete set of facts extracted from one source file: declared symbols, identifier
/// references, type shapes, and call-site facts. Produced by the per-file indexing pipeline
/// (extract → normalise), persisted in one database transaction, and consumed read-only by
/// the graph layer.
/// </summary>
public sealed record FileIndexResult
{
    /// <summary>
    /// Required, so even an Empty result keeps the path and language of its file.
    /// </summary>
    public required string FilePath { get; init; }
    public required string Language { get; init; }
    /// <summary>
    /// Lists default to a shared empty array, so a result built without them, as Empty does, reads
    /// as no facts rather than null. Record equality compares these lists by reference, not by
    /// content.
    /// </summary>
    public IReadOnlyList<CodeSymbol> Symbols { get; init; } = Array.Empty<CodeSymbol>();
    public IReadOnlyList<SymbolReference> References { get; init; } = Array.Empty<SymbolReference>();
    public IReadOnlyList<TypeShape> Types { get; init; } = Array.Empty<TypeShape>();

    /// <summary>
    /// Constant-propagated call sites extracted from this file (<c>014-typed-binding-calls</c>).
    /// Empty for languages that do not yet emit call facts; raw edges then remain the only call
    /// resolution surface.
    /// </summary>
    public IReadOnlyList<CallFact> CallSites { get; init; } = Array.Empty<CallFact>();

    /// <summary>A result with no facts — for unsupported files or extraction failures.</summary>
    public static FileIndexResult Empty(string filePath, string language) => new()
    {
        FilePath = filePath,
        Language = language,
    };
}
