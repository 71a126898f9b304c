using NorlaRix.Core.Models;

namespace NorlaRix.Core.Navigation;

/// <summary>
/// A destination the editor can open.
///
/// Deliberately narrower than <see cref="SymbolRecord"/>: double-click and Go to Definition need
/// a file and a line, not the whole symbol row, and a test can build one without a session.
///
/// <see cref="IsFile"/> marks the whole-file fallback. It is still openable, but it is not a
/// *definition*, and the UI must say so.
/// </summary>
public sealed record DefinitionTarget(
    string Name,
    string FullName,
    SymbolKind Kind,
    string FilePath,
    int StartLine,
    int EndLine,
    string Signature = "",
    bool IsFile = false)
{
    /// <summary>File name and line, for the navigation list ("UserService.cs:12").</summary>
    public string Where => $"{Path.GetFileName(FilePath)}:{StartLine}";
}
