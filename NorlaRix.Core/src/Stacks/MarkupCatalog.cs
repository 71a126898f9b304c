namespace NorlaRix.Core.Stacks;

/// <summary>
/// The frontend analyser's vocabulary, compiled once from the markup each stack
/// detector contributes, so the analyser uses the same tables the detectors do
/// instead of hand-cloned copies that drift from them.
/// </summary>
public static class MarkupCatalog
{
    /// <summary>
    /// This field must stay above the properties. Static initializers run in textual order, so
    /// placing it after them would leave it null while they build.
    /// </summary>
    private static readonly List<MarkupVocabulary> Stacks = CSharp.CSharpStackDetector.ModuleMarkup
        .Concat(Java.JavaStackDetector.ModuleMarkup)
        .Concat(Node.NodeStackDetector.ModuleMarkup)
        .Concat(Php.PhpStackDetector.ModuleMarkup)
        .Concat(Scala.ScalaStackDetector.ModuleMarkup)
        .ToList();

    /// <summary>Every template event name any stack contributes.</summary>
    public static IReadOnlySet<string> ViewEvents { get; } = Stacks
        .SelectMany(m => m.ViewEvents)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>Every framework component name any stack contributes.</summary>
    public static IReadOnlySet<string> BuiltInComponents { get; } = Stacks
        .SelectMany(m => m.BuiltInComponents)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>Template keywords that are never user-defined methods.</summary>
    public static IReadOnlySet<string> TemplateKeywords { get; } = Stacks
        .SelectMany(m => m.TemplateKeywords)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>Imports beginning with one of these are never user components.</summary>
    public static IReadOnlyList<string> NonUserImportPrefixes { get; } = Stacks
        .SelectMany(m => m.NonUserImportPrefixes)
        .Distinct(StringComparer.Ordinal)
        .ToList();

    /// <summary>File suffixes that count as view files for any stack.</summary>
    public static IReadOnlyList<string> TemplateSuffixes { get; } = Stacks
        .SelectMany(m => m.TemplateSuffixes)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// Matching ignores case, so ".Vue" counts as ".vue". An empty suffix list makes every path a
    /// non-template.
    /// </summary>
    public static bool IsTemplate(string path) => TemplateSuffixes.Any(s => path.EndsWith(s, StringComparison.OrdinalIgnoreCase));
}
