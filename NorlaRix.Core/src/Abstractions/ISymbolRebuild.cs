/*
 * A disposable batch of per-file symbol replacements, made through ReplaceFile and finished by
 * Commit.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Abstractions;

public interface ISymbolRebuild : IDisposable
{
    void ReplaceFile(string filePath, string language, IReadOnlyList<CodeSymbol> symbols,
        IReadOnlyList<SymbolReference> references, string? contentHash);

    void Commit();
}
