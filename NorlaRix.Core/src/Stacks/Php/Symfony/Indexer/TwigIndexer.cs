/*
 * Turns Twig source into reference edges with three regexes. Template tags and
 * `include()`/`source()` calls add "@view:" plus the quoted path. `<twig:...>` tags add the last
 * segment of the component name. Each edge records its line and the template name of the file it
 * came from.
 */
using System.IO;
using System.Text.RegularExpressions;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Indexing.Markup;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Php.Symfony.Indexer;

/// <summary>Twig templates: <c>{% extends %}</c>/<c>{% include %}</c>/<c>{% embed %}</c>/<c>{% use %}</c>/<c>{% import %}</c>/<c>{% from %}</c> and the <c>include()</c>/<c>source()</c> functions become template edges, <c>&lt;twig:Acme:Card /&gt;</c> becomes a component edge. Declared shape — no expression evaluation.</summary>
public sealed partial class TwigIndexer : ILanguageIndexer
{
    public string Language => "Twig";

    [GeneratedRegex("\\{%-?\\s*(?:extends|include|embed|use|import|from)\\s+(['\"])(?<t>[\\w./-]+)\\1", RegexOptions.Compiled)]
    private static partial Regex TagRef();

    /// <summary>
    /// Only looks inside `{{ }}` output tags, where the `-` after the braces allows whitespace
    /// control.
    /// </summary>
    [GeneratedRegex("\\{\\{-?\\s*(?:include|source)\\s*\\(\\s*(['\"])(?<t>[\\w./-]+)\\1", RegexOptions.Compiled)]
    private static partial Regex FnInclude();

    // <twig:Acme:Card /> -> component named after its last segment: "Card"
    [GeneratedRegex("<twig:(?<c>[A-Za-z][\\w.:-]*)", RegexOptions.Compiled)]
    private static partial Regex ComponentTag();

    public FileIndexResult Index(string filePath, string sourceText)
    {
        var refs = new List<SymbolReference>();
        // On any exception, the references gathered so far are dropped and an empty result is
        // returned.
        try
        {
            string from = TemplateName(filePath);
            foreach (Match m in TagRef().Matches(sourceText))
            {
                MarkupRefs.Add(refs, "@view:" + m.Groups["t"].Value, filePath,
                    MarkupRefs.LineAt(sourceText, m.Index), from, m.Value);
            }
            foreach (Match m in FnInclude().Matches(sourceText))
            {
                MarkupRefs.Add(refs, "@view:" + m.Groups["t"].Value, filePath,
                    MarkupRefs.LineAt(sourceText, m.Index), from, m.Value);
            }
            foreach (Match m in ComponentTag().Matches(sourceText))
            {
                // Component edges carry no "@view:" prefix, unlike template edges.
                MarkupRefs.Add(refs, LastSegment(m.Groups["c"].Value), filePath,
                    MarkupRefs.LineAt(sourceText, m.Index), from, m.Value);
            }
        }
        catch { return new FileIndexResult { FilePath = filePath, Language = Language }; }
        return new FileIndexResult { FilePath = filePath, Language = Language, References = refs };
    }

    /// <summary>The template's file name, without its <c>.twig</c> suffix.</summary>
    private static string TemplateName(string filePath)
    {
        string name = Path.GetFileName(filePath);
        // "base.html.twig" becomes "base.html"; other names stay as they are.
        return name.EndsWith(".twig", StringComparison.OrdinalIgnoreCase) ? name[..^".twig".Length] : name;
    }

    private static string LastSegment(string s)
    {
        // Cuts at the last `.` or `:`: "Acme:Card" gives "Card" and "Ui.Button" gives "Button".
        int i = s.LastIndexOfAny(['.', ':']);
        return i < 0 ? s : s[(i + 1)..];
    }

    public IReadOnlyCollection<string> Extensions { get; } = [".twig"];
}
