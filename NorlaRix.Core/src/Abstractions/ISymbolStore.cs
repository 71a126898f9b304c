/*
 * Declares a disposable symbol index at Location. It is written one file at a time through
 * ReplaceFile, or in a batch begun with BeginRebuild. It is read by name, fragment, kind, file or
 * source symbol. The name and fragment queries take a limit whose default ranges from 50 to 200.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Abstractions;

public interface ISymbolStore : IDisposable
{
    string Location { get; }
    void ReplaceFile(string filePath, string language, IReadOnlyList<CodeSymbol> symbols,
        IReadOnlyList<SymbolReference> references, string? contentHash);
    ISymbolRebuild BeginRebuild();
    IReadOnlyList<CodeSymbol> FindDefinitions(string name, int limit = 50);
    IReadOnlyList<CodeSymbol> SearchSymbols(string fragment, int limit = 100);
    IReadOnlyList<CodeSymbol> SearchByKind(string fragment, IReadOnlyCollection<SymbolKind> kinds, int limit = 200);
    IReadOnlyList<CodeSymbol> SymbolsInFile(string filePath);
    IReadOnlyList<SymbolReference> FindReferences(string name, int limit = 200);
    IReadOnlyList<CodeSymbol> AllSymbols();
    IReadOnlyList<SymbolReference> AllReferences();
    IReadOnlyList<SymbolReference> ReferencesFrom(string fromSymbolFullName);
    IReadOnlyList<IndexedFile> GetFiles();
    IndexStats GetStats();
}
