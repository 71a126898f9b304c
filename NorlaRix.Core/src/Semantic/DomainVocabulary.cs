using System.Collections.Generic;
using System.Linq;

namespace NorlaRix.Core.Semantic;

/// <summary>
/// What a project's WORLD is made of, read from its surface = entities, routes,
/// pages - perception at repo scale. It is the GENERALIZABLE half of what the
/// self-model was for one repo; generic structure is the other half.
/// </summary>
/// <remarks>
/// <para>
/// This is the fix for §3.19's self-vocabulary problem. The earlier on-ramp
/// offered the reference viewer's own words - a fixed list leaking across every
/// repo - so the question was never generated from what was read. A
/// recommendation must not be capable of recommending past what it was shown,
/// and an example must not be capable of overwriting the measurement. Both
/// failure modes had one shape: a FIXED LIST PRESENTED AS A PROJECTION. This
/// type is the constructive half: the vocabulary is
/// PROJECTED from the project before the first lookup, so recommendation reads
/// it and never authors it. Fixed, curated, maintained, OR decorative - a short
/// list a project does not fit is NOT a fallback. Emptiness is reported, never
/// padded.
/// </para>
/// <para>
/// One projection serves both consumers (§3.23 – one projection, many
/// projectors): the recommendation's on-ramp phrases its measures with it, and
/// the exploration's domain projections (<see cref="PerceptualSpace"/>,
/// <see cref="DistributionalSpace"/>) are built from it. Two on-ramp builders
/// would be two recommendations that could disagree about what the project is
/// made of.
/// </para>
/// <para>
/// It is not the <c>DomainVocabulary</c> of the original graph work (§3.7,
/// superseded): there it was a GRAMMAR a query's nouns resolved against. Here
/// the surface is a MEASURED SOURCE - evidence in, semantics out, one direction
/// of authority (§3.17).
/// </para>
/// </remarks>
public sealed record DomainVocabulary
{
    /// <summary>The surface did not read as a project.</summary>
    public static DomainVocabulary Empty { get; } = new DomainVocabulary();

    /// <summary>The project's language.</summary>
    public string Language { get; init; } = string.Empty;

    /// <summary>The framework decorators the surface reads entities from.</summary>
    public IReadOnlyList<string> Frameworks { get; init; } = [];

    /// <summary>
    /// Entity type names, most-touched first.
    /// </summary>
    public IReadOnlyList<string> Entities { get; init; } = [];

    /// <summary>
    /// Route paths with their collection folded (THE REGISTRY ADDITION), most-referenced first.
    /// </summary>
    public IReadOnlyList<string> Routes { get; init; } = [];

    /// <summary>
    /// Route paths as the frontend CALLS them, most-consumed first - the consumer-side
    /// twin of <see cref="Routes"/>.
    /// </summary>
    /// <remarks>
    /// A surface term is inside the project's GENERATED SURFACE (§3.17 – the
    /// generalization gate) only if SOMETHING IN THE PROJECT HOLDS IT: the
    /// server declares it, or the FRONTEND calls it. Before this field the
    /// vocabulary exposed the server's registry alone, so a frontend that
    /// called <c>/api/version</c> while REGISTERING nothing for it had that
    /// call silently dropped - grounded in nothing, because nothing here existed to
    /// ground it in.
    /// </remarks>
    public IReadOnlyList<string> ConsumedRoutes { get; init; } = [];

    /// <summary>Top-level page names.</summary>
    public IReadOnlyList<string> Pages { get; init; } = [];

    /// <summary>Serialized screen accesses - app frontends.</summary>
    public IReadOnlyList<string> Screens { get; init; } = [];

    /// <summary>Recorded per-phone App identities (bundle ids) - a device's instrumented Apps.</summary>
    /// <remarks>
    /// App LABELS are not here - not cohesive evidence: two Apps share "Leads" and "Destinations", so a
    /// display label names different regions and must never become a navigable object. This holds
    /// IDENTITIES only: both navigable halves (<see cref="FlowView.RootContainers"/> matches it to
    /// level 2's roots; <see cref="FlowPayload.Palette"/> matches it to a flow step's App container),
    /// whose comparison is corroboration from two sources - the condition that actually holds, where
    /// a label carries no such corroboration. Labels still depict (<c>app_label</c>): display, not
    /// identity.
    /// </remarks>
    public IReadOnlyList<string> Apps { get; init; } = [];

    /// <summary>Surfaces the evidence does NOT ground (open world).</summary>
    public string Surfaces { get; init; } = string.Empty;

    /// <summary>How much signal the vocabulary rests on.</summary>
    public int SignalCount =>
        Entities.Count + Routes.Count + Pages.Count + Screens.Count;

    /// <summary>The signal bar every projection shares.</summary>
    public const int MinimumSignals = 4;

    /// <remarks>Below this the surface names no world, and nothing is offered.</remarks>
    public bool HasEnoughSignal => SignalCount >= MinimumSignals;
}
