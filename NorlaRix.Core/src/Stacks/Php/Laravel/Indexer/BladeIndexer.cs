/*
 * Scans a Blade template's text with three regular expressions and turns each match into a symbol
 * reference carrying the match's line and the template's view name. View directives become
 * "@view:"-prefixed view names. Anonymous x-components and Livewire components become PascalCase
 * names built from their last dotted or slashed segment. Non-Blade ".php" files produce a result
 * with no references, and so does any exception raised while scanning.
 */
using System.Text.RegularExpressions;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Indexing.Markup;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Php.Laravel.Indexer;

/// <summary>
/// Indexes Blade templates (<c>.blade.php</c>) into symbol references: included/extended views,
/// <c>&lt;x-...&gt;</c> components and Livewire components, so that a search for a component finds
/// the templates that render it. Other <c>.php</c> files yield an empty result.
/// </summary>
public sealed partial class BladeIndexer : ILanguageIndexer
{
    /// <summary>The file extensions this indexer claims.</summary>
    public IReadOnlyCollection<string> Extensions { get; } = new[] { ".php" };

    public string Language => "Blade";

    [GeneratedRegex(@"@(?:include(?:If|When|Unless|First)?|extends|component|each)\s*\(\s*(['""])(?<v>[\w./-]+)\1", RegexOptions.Compiled)]
    private static partial Regex ViewDirective();

    /// <summary>
    /// Captures the tag name after "&lt;x-", e.g. "&lt;x-forms.text-input" gives
    /// "forms.text-input"; the name must start with a letter.
    /// </summary>
    [GeneratedRegex(@"<x-(?<c>[A-Za-z][\w.-]*)", RegexOptions.Compiled)]
    private static partial Regex ComponentTag();

    [GeneratedRegex(@"@livewire\s*\(\s*(['""])(?<a>[\w.-]+)\1|<livewire:(?<b>[\w.-]+)", RegexOptions.Compiled)]
    private static partial Regex Livewire();

    public FileIndexResult Index(string filePath, string sourceText)
    {
        if (!filePath.EndsWith(".blade.php", StringComparison.OrdinalIgnoreCase))
        {
            return new FileIndexResult { FilePath = filePath, Language = Language };
        }
        var refs = new List<SymbolReference>();
        // Any exception discards the references gathered so far, and the result then carries none.
        try
        {
            string view = ViewName(filePath);
            foreach (Match m in ViewDirective().Matches(sourceText))
            {
                // The "@view:" prefix keeps view names apart from component names in the same
                // reference list.
                MarkupRefs.Add(refs, "@view:" + m.Groups["v"].Value, filePath,
                    MarkupRefs.LineAt(sourceText, m.Index), view, m.Value);
            }
            foreach (Match m in ComponentTag().Matches(sourceText))
            {
                // Example: "forms.text-input" goes through LastSegment to "text-input", then
                // through ToPascal to "TextInput".
                MarkupRefs.Add(refs, ToPascal(LastSegment(m.Groups["c"].Value)), filePath,
                    MarkupRefs.LineAt(sourceText, m.Index), view, m.Value);
            }
            foreach (Match m in Livewire().Matches(sourceText))
            {
                // Takes the component name from whichever alternative matched.
                string component = m.Groups["a"].Success ? m.Groups["a"].Value : m.Groups["b"].Value;
                MarkupRefs.Add(refs, ToPascal(LastSegment(component)), filePath,
                    MarkupRefs.LineAt(sourceText, m.Index), view, m.Value);
            }
        }
        catch { return new FileIndexResult { FilePath = filePath, Language = Language }; }
        return new FileIndexResult { FilePath = filePath, Language = Language, References = refs };
    }

    /// <summary>
    /// Strips the ".blade.php" suffix from the file name only, so "views/admin/users.blade.php"
    /// yields "users" and directory segments are not kept.
    /// </summary>
    private static string ViewName(string filePath)
    {
        string name = Path.GetFileName(filePath);
        return name.EndsWith(".blade.php", StringComparison.OrdinalIgnoreCase)
            ? name[..^".blade.php".Length] : name;
    }

    private static string LastSegment(string s)
    {
        // Cuts after the last '.' or '/', e.g. "admin/forms.input" gives "input"; a name with
        // neither separator is returned whole.
        int i = s.LastIndexOfAny(new[] { '.', '/' });
        return i < 0 ? s : s[(i + 1)..];
    }

    /// <summary>
    /// Hyphenated names are split, empty parts from doubled hyphens are dropped, and each part is
    /// capitalised ("text-input" gives "TextInput"); other names only get their first character
    /// upper-cased, and an empty string comes back unchanged.
    /// </summary>
    private static string ToPascal(string tag) => tag.Contains('-')
        ? string.Concat(tag.Split('-', StringSplitOptions.RemoveEmptyEntries).Select(p => char.ToUpperInvariant(p[0]) + p[1..]))
        : tag is { Length: > 0 } t ? char.ToUpperInvariant(t[0]) + t[1..] : tag;
}
