/*
 * Indexes Angular HTML templates into symbol references attributed to the component that owns the
 * template. A cheap marker regex first decides whether the file looks like Angular at all; if it
 * does not, an empty result is returned. Otherwise five regex passes run in a fixed order over the
 * whole text. Each pass adds references through MarkupRefs.Add, using the match's line and text as
 * the snippet.
 */
using System.Text.RegularExpressions;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Indexing.Markup;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Node.Angular.Indexer;

// Angular templates (*.html): every component tag (<app-user-card>) becomes a reference from the
// component class derived from the file name (user-card.component.html -> UserCardComponent);
// (click)="save()" and [(ngModel)]="name" yield their leading identifier; *ngIf/*ngFor expressions
// yield each identifier that is not a template keyword; {{ expr }} interpolations yield their first identifier.
public sealed partial class AngularTemplateIndexer : ILanguageIndexer
{
    public string Language => "Angular Template";
    public IReadOnlyCollection<string> Extensions { get; } = new[] { ".html", ".htm" };

    private const int MaxRefs = 1000;

    [GeneratedRegex(@"\*ng|\[\(|\(click\)|\{\{|\[ng|routerLink|formControl|\bng-|<app-|\[class\.|\[style\.", RegexOptions.Compiled)]
    private static partial Regex AngularMarker();
    [GeneratedRegex(@"<([a-z][a-z0-9]*-[a-z0-9-]*)\b", RegexOptions.Compiled)]
    private static partial Regex ComponentTag();
    /// <summary>
    /// The = must come right after the closing parenthesis, so [(ngModel)]="name" is not matched
    /// here. It is left to PropertyBinding, which also catches [disabled] and [class.active].
    /// </summary>
    [GeneratedRegex(@"\((\w[\w-]*)\)\s*=\s*""([^""]*)""", RegexOptions.Compiled)]
    private static partial Regex EventBinding();
    [GeneratedRegex(@"\[\(?([\w.]+)\)?\]\s*=\s*""([^""]*)""", RegexOptions.Compiled)]
    private static partial Regex PropertyBinding();
    [GeneratedRegex(@"\*(\w+)\s*=\s*""([^""]*)""", RegexOptions.Compiled)]
    private static partial Regex Structural();
    [GeneratedRegex(@"\{\{\s*([A-Za-z_$][\w$]*)", RegexOptions.Compiled)]
    private static partial Regex Interpolation();

    public FileIndexResult Index(string filePath, string sourceText)
    {
        if (!AngularMarker().IsMatch(sourceText)) return new FileIndexResult { FilePath = filePath, Language = Language };
        var refs = new List<SymbolReference>();
        try
        {
            var from = ComponentFromFileName(filePath);
            foreach (Match m in ComponentTag().Matches(sourceText))
                Add(refs, m.Groups[1].Value, filePath, MarkupRefs.LineAt(sourceText, m.Index), from, $"<{m.Groups[1].Value}>");
            foreach (Match m in EventBinding().Matches(sourceText))
                Add(refs, FirstIdent(m.Groups[2].Value), filePath, MarkupRefs.LineAt(sourceText, m.Index), from, m.Value);
            foreach (Match m in PropertyBinding().Matches(sourceText))
                Add(refs, FirstIdent(m.Groups[2].Value), filePath, MarkupRefs.LineAt(sourceText, m.Index), from, m.Value);
            foreach (Match m in Structural().Matches(sourceText))
                foreach (var name in Idents(m.Groups[2].Value))
                    Add(refs, name, filePath, MarkupRefs.LineAt(sourceText, m.Index), from, m.Value);
            foreach (Match m in Interpolation().Matches(sourceText))
                Add(refs, m.Groups[1].Value, filePath, MarkupRefs.LineAt(sourceText, m.Index), from, m.Value);
        }
        catch
        {
            // Any exception discards every reference gathered so far and returns the same empty
            // shape as a non-Angular file.
            return new FileIndexResult { FilePath = filePath, Language = Language };
        }

        return new FileIndexResult { FilePath = filePath, Language = Language, References = refs };
    }

    private static string ComponentFromFileName(string filePath)
    {
        var file = Path.GetFileName(filePath);
        if (file.EndsWith(".component.html", StringComparison.OrdinalIgnoreCase))
        {
            // For example, admin--panel.component.html leaves admin--panel; the empty part between
            // the dashes is dropped, and the result is AdminPanelComponent.
            var core = file[..^".component.html".Length];
            return string.Concat(core.Split('-', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => char.ToUpperInvariant(p[0]) + p[1..])) + "Component";
        }

        // Other names keep their casing and lose only the last extension, so home.html gives home.
        return Path.GetFileNameWithoutExtension(filePath);
    }

    /// <summary>
    /// Identifiers come out in source order, minus those found in MarkupCatalog.TemplateKeywords.
    /// Dotted paths are split, so user.name yields user and name.
    /// </summary>
    private static IEnumerable<string> Idents(string expr)
    {
        foreach (Match m in Regex.Matches(expr, @"[A-Za-z_$][\w$]*"))
        {
            if (MarkupCatalog.TemplateKeywords.Contains(m.Value)) continue;
            yield return m.Value;
        }
    }

    /// <summary>
    /// Returns the first non-keyword identifier, for example save for "save($event)", where $event
    /// also matches but comes later. Returns an empty string when there is none.
    /// </summary>
    private static string FirstIdent(string expr)
    {
        foreach (var id in Idents(expr)) return id;
        return string.Empty;
    }

    /// <summary>
    /// Every pass goes through here, so MaxRefs is handed to MarkupRefs.Add on each call.
    /// </summary>
    private static void Add(List<SymbolReference> refs, string name, string file, int line, string from, string snippet)
        => MarkupRefs.Add(refs, name, file, line, from, snippet, MaxRefs);
}
