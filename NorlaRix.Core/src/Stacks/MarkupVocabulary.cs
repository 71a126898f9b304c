namespace NorlaRix.Core.Stacks;

/// <summary>
/// What a stack contributes to the frontend analyser's vocabulary.
/// </summary>
public sealed record MarkupVocabulary
{
    /// <summary>Template event bindings: <c>@click="handler"</c>, <c>(click)="handler"</c>, <c>onClick={handler}</c>, <c>&lt;x-on:save&gt;</c>.</summary>
    public IReadOnlyList<string> ViewEvents { get; init; } = [];
    /// <summary>Framework component names: Radix / shadcn / Headless UI in JSX, <c>x-dynamic-component</c> names in Blade, <c>@click.away</c> in Alpine modifiers.</summary>
    public IReadOnlyList<string> BuiltInComponents { get; init; } = [];
    /// <summary>Template keywords that are never user-defined methods: <c>v-if</c>, <c>{{#each}}</c>, <c>@foreach</c>, <c>x-data</c>.</summary>
    public IReadOnlyList<string> TemplateKeywords { get; init; } = [];
    /// <summary>Module import specifiers that are never user components: <c>react</c>, <c>@radix-ui/</c>, <c>bootstrap</c>, <c>htmx.org</c>.</summary>
    public IReadOnlyList<string> NonUserImportPrefixes { get; init; } = [];
    /// <summary>File suffixes that count as view files for this stack.</summary>
    public IReadOnlyList<string> TemplateSuffixes { get; init; } = [];

    /// <summary>
    /// A shared vocabulary that contributes nothing, because every list defaults to empty rather
    /// than null, which SelectMany could not handle.
    /// </summary>
    public static readonly MarkupVocabulary None = new();
}
