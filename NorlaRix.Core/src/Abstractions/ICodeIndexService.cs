using NorlaRix.Core.Models;

namespace NorlaRix.Core.Abstractions;

/// <summary>
/// Indexes a repository's source files into a symbol store.
/// </summary>
public interface ICodeIndexService
{
    /// <summary>
    /// File extensions this indexer handles; other files are skipped.
    /// </summary>
    IReadOnlyCollection<string> SupportedExtensions { get; }
    /// <summary>
    /// Cancellable and reports progress; the store is filled in place.
    /// </summary>
    IndexSummary IndexRepository(string rootPath, ISymbolStore store, IProgress<IndexProgress>? progress = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Indexes a single file into the store, for updating after one file changes.
    /// </summary>
    void IndexFile(string filePath, ISymbolStore store);

    /// <summary>The source files this index would walk under <paramref name="rootPath"/>.</summary>
    IEnumerable<string> EnumerateSourceFiles(string rootPath);

    /// <summary>Collects the type shapes of the repository under <paramref name="rootPath"/>.</summary>
    IReadOnlyList<TypeShape> CollectTypeShapes(string rootPath, IProgress<IndexProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>Collects syntax-tree facts for the repository under <paramref name="rootPath"/>.</summary>
    AstFacts CollectAstFacts(string rootPath, IProgress<IndexProgress>? progress = null, CancellationToken cancellationToken = default);
}
