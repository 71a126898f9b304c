/*
 * Scans JSX/TSX source with two regexes: one records capitalized function or const/let/var
 * declarations as component start offsets, the other finds event-handler props whose value is a
 * braced identifier or dotted path. Each handler match becomes a SymbolReference to the path's
 * last segment, attributed to the nearest component declared before it, or to the file name when
 * none precedes it. Any exception yields a result with no references.
 */
using System.Text.RegularExpressions;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Indexing.Markup;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Node.React.Indexer;

/// <summary>
/// React symbol-level analysis: .jsx and .tsx. JSX event-handler props --- onClick={saveUser} ---
/// become references from the enclosing component (or the file). Regex scan, stdlib only.
/// </summary>
public sealed partial class ReactJsxIndexer : ILanguageIndexer
{
    /// <summary>
    /// Only a bare or dotted name in braces matches, such as onClick={props.save}; inline arrows or
    /// calls like onClick={() =&gt; x} do not.
    /// </summary>
    [GeneratedRegex(@"\bon[A-Z][A-Za-z]*\s*=\s*\{\s*([A-Za-z_$][\w$]*(?:\.[A-Za-z_$][\w$]*)*)\s*\}",
        RegexOptions.Compiled)]
    private static partial Regex HandlerProp();

    /// <summary>
    /// Group f holds function declarations and group c holds variable declarations; only
    /// capitalized names count as components.
    /// </summary>
    [GeneratedRegex(@"(?:function\s+(?<f>[A-Z][A-Za-z0-9_]*)|\b(?:const|let|var)\s+(?<c>[A-Z][A-Za-z0-9_]*)\s*=)",
        RegexOptions.Compiled)]
    private static partial Regex ComponentDecl();

    public IReadOnlyCollection<string> Extensions { get; } = [".jsx", ".tsx"];
    public string Language => "React";

    public FileIndexResult Index(string filePath, string sourceText)
    {
        var references = new List<SymbolReference>();
        try
        {
            var components = new List<(int Start, string Name)>();
            foreach (Match m in ComponentDecl().Matches(sourceText))
            {
                var name = m.Groups["f"].Success ? m.Groups["f"].Value : m.Groups["c"].Value;
                components.Add((m.Index, name));
            }
            var fileName = System.IO.Path.GetFileNameWithoutExtension(filePath);

            foreach (Match m in HandlerProp().Matches(sourceText))
            {
                var target = m.Groups[1].Value;
                // A member path keeps its last segment, so this.handleSave becomes handleSave.
                if (target.Contains('.'))
                    target = target[(target.LastIndexOf('.') + 1)..];
                var from = EnclosingComponent(components, m.Index) ?? fileName;
                references.Add(new SymbolReference
                {
                    TargetName = target,
                    FilePath = filePath,
                    Line = MarkupRefs.LineAt(sourceText, m.Index),
                    FromSymbolFullName = from,
                    Snippet = Snippet(m.Value),
                });
            }
        }
        catch { return new FileIndexResult { FilePath = filePath, Language = Language }; }
        return new FileIndexResult { FilePath = filePath, Language = Language, References = references };
    }

    /// <summary>
    /// Matches arrive in source order, so offsets ascend; this returns the last declaration
    /// starting at or before the offset, without checking where that component ends.
    /// </summary>
    private static string? EnclosingComponent(List<(int Start, string Name)> components, int at)
    {
        string? best = null;
        foreach (var (start, name) in components)
        {
            if (start > at) break;
            best = name;
        }
        return best;
    }

    /// <summary>
    /// Snippets longer than 200 characters are cut to their first 200.
    /// </summary>
    private static string Snippet(string value) => value.Length <= 200 ? value : value[..200];
}
