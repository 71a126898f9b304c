/*
 * Declares a per-language indexer that turns one file's path and text into a FileIndexResult.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Abstractions;

public interface ILanguageIndexer
{
    string Language { get; }
    IReadOnlyCollection<string> Extensions { get; }
    FileIndexResult Index(string filePath, string sourceText);
}
