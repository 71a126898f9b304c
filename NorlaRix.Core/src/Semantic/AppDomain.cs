using System.Collections.Generic;
using System.Linq;

namespace NorlaRix.Core.Semantic;

/// <summary>
/// One value a business-domain inference may return for an application.
/// </summary>
/// <remarks>
/// <para>
/// A closed set, not free text: the reply is parsed by exact match against
/// <see cref="Id"/>, an unrecognised reply becomes "no answer", and a reply that
/// never names a kind is treated exactly like a model that declined — the project
/// simply has no business-domain evidence this round.
/// </para>
/// </remarks>
public sealed record AppDomainKind(string Id, string Label, string Hint);

/// <summary>
/// The closed vocabulary an application's <i>domain</i> may be inferred from —
/// the category the business behind it falls into, not its shape or stack.
/// </summary>
/// <remarks>
/// <para>
/// <b>Separate from <see cref="ArchetypeKind"/> on purpose.</b> Archetype answers
/// "what kind of program is this" (a service, a console app, a library) from
/// stack inference; domain answers "what does this program <i>do</i>" (an
/// e-commerce shop, an analytics pipeline) from reading it.
/// </para>
/// <para>
/// <b>A vocabulary of explanation, not of review labels.</b> Nothing here ever
/// feeds <see cref="Review.Finding.Severity"/>, a label, or release status.
/// </para>
/// <para>
/// <see cref="Other"/> is the designated catch-all for a real application that
/// fits no listed category.
/// </para>
/// </remarks>
public static class AppDomainKinds
{
    /// <summary>The catch-all: a real application that fits none of the listed categories.</summary>
    public const string Other = "other";

    /// <summary>The ordered vocabulary the prompt names and the tier select offers.</summary>
    public static IReadOnlyList<AppDomainKind> All { get; } = new AppDomainKind[]
    {
        new("ecommerce", "E-commerce", "sells products or services — carts, orders, payments, catalogues"),
        new("saas", "SaaS product", "a multi-tenant subscription product with accounts and billing"),
        new("cms", "Content platform", "authors, publishes or manages content — posts, pages, media"),
        new("marketplace", "Marketplace", "connects buyers and sellers; listings, offers, two-sided"),

        new("fintech", "Financial", "money movement, ledgers, accounts, transactions, compliance"),
        new("healthcare", "Healthcare", "patients, appointments, records, clinical data"),
        new("education", "Education", "courses, lessons, students, enrolment, assessment"),
        new("logistics", "Logistics", "shipments, inventory, warehouses, fleet, tracking"),

        new("social", "Social / community", "profiles, posts, follows, messaging, feeds"),
        new("analytics", "Analytics", "ingests events and reports on them; dashboards, metrics"),

        new("devtool", "Developer tool", "built for developers — CLIs, SDKs, editors, build tooling"),
        new("infrastructure", "Infrastructure", "platform plumbing — gateways, queues, schedulers, agents"),
        new("internal-tool", "Internal tool", "back-office or admin software for one organisation"),

        new("game", "Game", "gameplay, levels, players, scores, entities in a simulated world"),
        new("iot", "IoT / devices", "talks to physical devices, sensors, telemetry"),
        new("library", "Library / framework", "reusable code consumed by other projects, not run on its own"),

        new(Other, "Other", "a real application that fits none of the categories above"),
    };

    /// <summary>
    /// This field must stay below All. Static initializers run in textual order, so moving it above
    /// would read All before it is set. The comparer is ordinal, so the check is case-sensitive:
    /// "Ecommerce" is not known. If an id appeared twice in All, the set would hold it once while
    /// LabelOf returned the first label. IsKnown uses this set, so adding a kind to All is enough
    /// to make it parse. Other is included like any other entry and is treated as a real answer,
    /// not as "no answer".
    /// </summary>
    static readonly HashSet<string> Ids =
        new(All.Select(k => k.Id), System.StringComparer.Ordinal);

    /// <summary>Whether <paramref name="id"/> names a kind in the vocabulary.</summary>
    public static bool IsKnown(string? id) => id != null && Ids.Contains(id);

    /// <summary>The display label for <paramref name="id"/>, or <paramref name="id"/> itself when unknown.</summary>
    public static string? LabelOf(string? id) =>
        All.FirstOrDefault(k => string.Equals(k.Id, id, System.StringComparison.Ordinal))?.Label ?? id;
}
