using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Php;

/// <summary>
/// A PHP framework module. It owns its cue, its contribution logic and its framework knowledge
/// for ONE framework, and writes only into the result it is handed. The provider stays
/// ignorant of every individual framework, so adding a framework is one new class plus one
/// line in <c>PhpProvider</c> and never a view or endpoint edit.
/// </summary>
internal interface IPhpModule
{
    /// <summary>
    /// Cheap detection cue; Contribute is meant to run only for modules whose cue matched.
    /// </summary>
    bool Matches(PhpContext ctx);
    /// <summary>
    /// Must write only into the given result, never shared state, so modules stay independent of
    /// one another.
    /// </summary>
    void Contribute(PhpContext ctx, PhpModuleResult result);

    /// <summary>Method names this framework INVOKES (controller handlers, entry methods) —
    /// the generic dispatch seam claims them from the module's string/callee evidence, so the
    /// graph never has to know each framework's trigger syntax.</summary>
    IReadOnlyCollection<string> DispatchedMarkers => Array.Empty<string>();
    /// <summary>
    /// Annotation-free infra seams: DB-model / API-action / auth classification by BASE CLASS or
    /// interface, and auth annotations. The graph consults every module's seams — it
    /// names no framework itself. Default: empty.
    /// </summary>
    InfraSeams Seams => InfraSeams.None;

    /// <summary>Declarative settings vocabulary. The collector consults every module's config
    /// vocabulary with merge-on-conflict semantics.</summary>
    ConfigVocabulary Config => ConfigVocabulary.None;

    /// <summary>String method names that are stdlib/protocol noise for the name index.</summary>
    IReadOnlyCollection<string> StdlibMethods => Array.Empty<string>();

    /// <summary>Real-but-small names excluded from pivot selection, so they do not outrank the
    /// actual project code.</summary>
    IReadOnlyCollection<string> NonPivotMethods => Array.Empty<string>();

    /// <summary>Entry-seed knowledge (file globs + this framework's route-file basenames) — the
    /// collector unions it across modules and never names a framework itself.</summary>
    FrameworkEntryPoints EntryPoints => FrameworkEntryPoints.None;

    /// <summary>Declarative template/markup file vocabulary (Blade <c>.blade.php</c>).</summary>
    MarkupVocabulary Markup => MarkupVocabulary.None;

    /// <summary>Declarative resource-reference vocabulary (view render helpers and their asset
    /// directories).</summary>
    ReferenceVocabulary References => ReferenceVocabulary.None;
}
