using NorlaRix.Core.Stacks.CSharp;
using NorlaRix.Core.Stacks.Java;
using NorlaRix.Core.Stacks.Node;
using NorlaRix.Core.Stacks.Php;
using NorlaRix.Core.Stacks.Python;
using NorlaRix.Core.Stacks.Scala;
using NorlaRix.Core.Stacks.Cms;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// The framework-independent reference vocabulary: template rendering, block
/// inclusion and loader calls. Each module owns its own spellings;
/// adding a framework means adding one <see cref="ReferenceVocabulary"/> in its
/// module folder, nothing here changes.
/// </summary>
public static class ReferenceCatalog
{
    /// <summary>Calls that render a template from their first literal argument.</summary>
    public static IReadOnlySet<string> ViewRenderCalls { get; }

    /// <summary>Call suffix → base name for composite loader calls, merged across all modules.</summary>
    public static IReadOnlyDictionary<string, string> TemplateLoaders { get; }

    /// <summary>Calls that include a whole named block inside a model.</summary>
    public static IReadOnlySet<string> BlockCalls { get; }

    /// <summary>
    /// The sets merge duplicate names across modules. For TemplateLoaders, module order decides
    /// which entry survives a shared suffix.
    /// </summary>
    static ReferenceCatalog()
    {
        var all = CSharpStackDetector.ModuleReferences
            .Concat(JavaStackDetector.ModuleReferences)
            .Concat(NodeStackDetector.ModuleReferences)
            .Concat(PhpStackDetector.ModuleReferences)
            .Concat(PythonStackDetector.ModuleReferences)
            .Concat(ScalaStackDetector.ModuleReferences)
            .Concat(CmsAnalyzer.ModuleReferences)
            .ToList();

        ViewRenderCalls = all.SelectMany(v => v.ViewRenderCalls).ToHashSet(StringComparer.Ordinal);
        BlockCalls = all.SelectMany(v => v.BlockCalls).ToHashSet(StringComparer.Ordinal);

        // Indexer assignment rather than Add, so a suffix declared by two modules doesn't throw;
        // the module later in `all` wins, CmsAnalyzer last of all.
        var loaders = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var v in all)
            foreach (var entry in v.TemplateLoaders)
                loaders[entry.Key] = entry.Value;
        TemplateLoaders = loaders;
    }

    /// <summary>
    /// Joins a loader call's literal arguments with `-` onto the base name
    /// (`i18n` + [`block`] → `i18n-block`). With no literal arguments the base
    /// name is returned as it is.
    /// </summary>
    public static string ResolveLoaderName(string baseName, IReadOnlyList<string> args)
    {
        // ("i18n", []) gives "i18n", ("i18n", ["a", "b"]) gives "i18n-a-b", and an empty base name
        // with ["a", "b"] gives "a-b" with no leading dash.
        if (args.Count == 0) return baseName;
        var suffix = string.Join("-", args);
        return baseName.Length > 0 ? $"{baseName}-{suffix}" : suffix;
    }
}

/// <summary>
/// What one framework module contributes about <i>references</i>: which
/// calls render a view, which loader calls compose a template name, and which
/// calls include a named block. <see cref="None"/> suits a module with no
/// templates at all.
/// </summary>
public sealed record ReferenceVocabulary
{
    /// <summary>Calls that render a view or template by literal name.</summary>
    public IReadOnlyList<string> ViewRenderCalls { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Call suffix → base name for loader calls whose template name is
    /// <i>composite</i> — the call spells half of it and an argument the rest.
    /// </summary>
    public IReadOnlyDictionary<string, string> TemplateLoaders { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Calls that include a named block inside a model.</summary>
    public IReadOnlyList<string> BlockCalls { get; init; } = Array.Empty<string>();

    /// <summary>
    /// A single shared instance whose three collections are all empty.
    /// </summary>
    public static readonly ReferenceVocabulary None = new();
}
