/*
 * Parses a source string with the Roslyn C# parser, runs the declaration walker over the whole
 * tree and returns what it collected for the file. Any exception during this becomes an empty
 * result instead of propagating.
 */
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;

namespace NorlaRix.Core.Indexing.Roslyn;

/// <summary>
/// Roslyn-based C# indexer. Implements <see cref="ILanguageIndexer"/> using the Microsoft.CodeAnalysis.CSharp
/// parser.
/// </summary>
public sealed class RoslynCSharpIndexer : ILanguageIndexer
{
    public IReadOnlyCollection<string> Extensions { get; } = new[] { ".cs" };

    public string Language => "C#";

    public FileIndexResult Index(string filePath, string sourceText)
    {
        // Text is wrapped once so the parser and the walker's line lookups share the same
        // SourceText.
        try
        {
            var text = SourceText.From(sourceText);
            var tree = CSharpSyntaxTree.ParseText(text);
            var walker = new CSharpDeclarationWalker(filePath, text);
            walker.Visit(tree.GetRoot());
            return walker.Result;
        }
        catch
        {
            // Symbols gathered before the failure are discarded.
            return FileIndexResult.Empty(filePath, Language);
        }
    }
}
