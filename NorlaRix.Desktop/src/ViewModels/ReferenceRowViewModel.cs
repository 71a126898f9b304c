/*
 * Wraps one SymbolReference for a list row and formats its location once as a repo-relative path
 * plus line, such as src/A.cs:42. It shows "(file scope)" when there is no enclosing symbol.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Desktop.ViewModels;

/// <summary>One reference row — who references the selection and where.</summary>
public sealed class ReferenceRowViewModel
{
    public SymbolReference Reference { get; }

    public ReferenceRowViewModel(SymbolReference reference, string repoRoot)
    {
        Reference = reference;
        Location = $"{Display.RelativePath(reference.FilePath, repoRoot)}:{reference.Line}";
        From = reference.FromSymbolFullName ?? "(file scope)";
        Snippet = reference.Snippet;
    }

    public string Location { get; }
    public string From { get; }
    public string Snippet { get; }
}
