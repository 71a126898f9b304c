using NorlaRix.Core.Models;

namespace NorlaRix.Core.Relationships.Boundaries;

/// <summary>
/// The boundaries a project's plumbing can reach.
/// </summary>
/// <remarks>
/// Infrastructure is made of opaque nouns rather than code — a queue, a cache, a login provider, a
/// config file — but the rest of the product wants them as real things it can show, relate and count,
/// so each becomes a node with a real type. This is the single home for what those nodes are called and
/// where they sit, so the map, story, impact and search read the same names by a layering that describes
/// what each boundary is rather than by enumerating today's three (principle 11): a link's "role" is the
/// boundary type on the node it touches, and "how many things touch it" simply runs longer as more kinds
/// are declared. A new boundary is declared here once; every opaque source resolves a type to this
/// catalog rather than carrying its own copy.
/// </remarks>
public static class BoundaryCatalog
{
    /// <summary>
    /// Each id carries Prefix, so IsBoundaryId accepts every declared boundary. A new boundary
    /// needs a constant here and a row in Build; ToDictionary throws at type initialisation if two
    /// rows share an id.
    /// </summary>
    public const string Database  = "infra:database";
    public const string Api       = "infra:api";
    public const string ExternalApi = "infra:externalapi";
    public const string Ui        = "infra:ui";
    public const string Queue     = "infra:queue";
    public const string Cache     = "infra:cache";
    public const string Storage   = "infra:storage";
    public const string Auth      = "infra:auth";
    public const string Jobs      = "infra:jobs";
    public const string Platform  = "infra:platform";
    public const string Framework = "infra:framework";

    /// <summary>What every boundary's id begins with, so any node can be recognised as one.</summary>
    public const string Prefix = "infra:";

    /// <summary>
    /// What one boundary is, in one place. The id is the link it is recorded under, the name and the
    /// detail noun are what the product shows, the layer is where it sits in the deepening order, and
    /// <see cref="ConfiguredBy"/> is the project shape that names it — declared once, read back by a
    /// later exploration.
    /// </summary>
    public sealed record Boundary(
        string         Id,
        string         Name,
        string         DetailNoun,
        bool           PluraliseDetail,
        int            Layer,
        bool           IsEntry,
        ProjectSurface? ConfiguredBy,
        ProjectSurface  Surfaces = ProjectSurface.None);

    /// <summary>
    /// True for the API, UI and Platform boundaries — the surfaces a flow enters through.
    /// </summary>
    public static bool IsEntrySurface(string nodeId)
        => nodeId == Api || nodeId == Ui || nodeId == Platform;

    /// <summary>
    /// The same boundaries keyed by id. Materialised once: <see cref="All"/>, <see cref="Find"/>,
    /// <see cref="NameOf"/> and <see cref="LayerOf"/> are read together on every relationship screen,
    /// and this is a fixed immutable table rather than a mutable per-update map.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Boundary> Table = Build();

    /// <summary>
    /// Built once from the table, so catalogue order is the dictionary's enumeration order;
    /// ForSurface's "first match wins" depends on it, and no two entries share a ConfiguredBy
    /// today.
    /// </summary>
    public static IReadOnlyList<Boundary> All { get; } = Table.Values.ToList();

    /// <summary>
    /// Layer 1 marks entry surfaces and 6 marks dependencies. The Surfaces flags decide which facts
    /// OwnedBy assigns to each row.
    /// </summary>
    private static Dictionary<string, Boundary> Build() => new[]
    {
        new Boundary(Database,    "Database",       "accessor",   true,  6, IsEntry: false, ConfiguredBy: ProjectSurface.Database,
                     Surfaces: ProjectSurface.Database),
        new Boundary(Api,         "API",            "endpoint type", true, 1, IsEntry: true,  ConfiguredBy: null,
                     Surfaces: ProjectSurface.ApiServer),
        new Boundary(ExternalApi, "External API",   "caller",     true,  6, IsEntry: false, ConfiguredBy: ProjectSurface.ApiClient,
                     Surfaces: ProjectSurface.ApiClient),
        new Boundary(Ui,          "UI",             "view",       true,  1, IsEntry: true,  ConfiguredBy: null,
                     Surfaces: ProjectSurface.DesktopUi | ProjectSurface.WebUi | ProjectSurface.MobileUi),
        new Boundary(Queue,       "Message Queue",  "producer",   true,  6, IsEntry: false, ConfiguredBy: ProjectSurface.MessageQueue,
                     Surfaces: ProjectSurface.MessageQueue),
        new Boundary(Cache,       "Cache",          "user",       true,  6, IsEntry: false, ConfiguredBy: ProjectSurface.Cache,
                     Surfaces: ProjectSurface.Cache),
        new Boundary(Storage,     "Storage",        "user",       true,  6, IsEntry: false, ConfiguredBy: ProjectSurface.ObjectStorage,
                     Surfaces: ProjectSurface.ObjectStorage),
        new Boundary(Auth,        "Auth",           "guarded",    false, 6, IsEntry: false, ConfiguredBy: ProjectSurface.Auth,
                     Surfaces: ProjectSurface.Auth),
        new Boundary(Jobs,        "Background Jobs","job",        true,  6, IsEntry: false, ConfiguredBy: ProjectSurface.Jobs,
                     Surfaces: ProjectSurface.Jobs),
        new Boundary(Platform,    "Platform",       "link",       true,  6, IsEntry: false, ConfiguredBy: null),
        new Boundary(Framework,   "Framework",      "config file", true, 6, IsEntry: false, ConfiguredBy: null),
    }.ToDictionary(b => b.Id, StringComparer.Ordinal);

    /// <summary>
    /// True when this node is a boundary, recognised by its id prefix.
    /// </summary>
    public static bool IsBoundaryId(string id) => id.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// Lookup is ordinal and case-sensitive, so ids must match the constants exactly; anything else
    /// returns null and falls back to the defaults below.
    /// </summary>
    public static Boundary? Find(string id) => Table.GetValueOrDefault(id);

    /// <summary>The name a boundary is shown under, or "Infrastructure" when its type isn't known here.</summary>
    public static string NameOf(string id) => Find(id)?.Name ?? DefaultName;

    /// <summary>
    /// <c>{n} {noun}(s)</c> for the detail a boundary summary notes — "2 accessors" — with the noun
    /// pluralised only where it takes an "s".
    /// </summary>
    public static string DetailOf(string id, int n)
    {
        var boundary = Find(id);
        var noun     = boundary?.DetailNoun ?? DefaultNoun;
        // Unknown ids take the default noun and always pluralise by count; known ids pluralise
        // only when PluraliseDetail is set, so Auth reads "3 guarded" while Database reads "1
        // accessor" or "0 accessors".
        var plural   = boundary is null || boundary.PluraliseDetail ? (n == 1 ? "" : "s") : string.Empty;
        return $"{n} {noun}{plural}";
    }

    /// <summary>How deep a boundary sits in the flow: it feeds every layer above it, itself included.</summary>
    public static int LayerOf(string id) => Find(id)?.Layer ?? DependencyLayer;

    /// <summary>
    /// Whether a boundary type is somewhere a flow starts. Like <see cref="NameOf"/> and
    /// <see cref="LayerOf"/>, it describes a boundary, which this file owns; unknown types are not entries.
    /// </summary>
    public static bool IsEntry(string kind) => Find(kind)?.IsEntry ?? false;

    /// <summary>
    /// Layer given to any id this catalogue doesn't know, which puts unknown boundaries at the same
    /// depth as the declared dependencies.
    /// </summary>
    private const int DependencyLayer = 6;
    /// <summary>
    /// Layer held by the entry boundaries, API and UI. Platform counts as an entry surface, but it
    /// is declared at the dependency layer and is not IsEntry.
    /// </summary>
    private const int EntryLayer = 1;

    /// <summary>The noun a link is called by when its boundary type isn't known here — read rather than hardcoded (principle 11).</summary>
    private const string DefaultNoun = "link";
    /// <summary>
    /// Display name for ids this catalogue doesn't know, including prefixed ids that have no entry
    /// in the table.
    /// </summary>
    private const string DefaultName = "Infrastructure";

    /// <summary>
    /// The boundary a given project-shape surface states its presence through — the inverse of
    /// <see cref="Boundary.ConfiguredBy"/>, so a later exploration decides what it has set up from the
    /// shapes it found without carrying its own project→boundary table. Null when that surface states
    /// no boundary; the first match in catalogue order wins.
    /// </summary>
    public static string? ForSurface(ProjectSurface surface)
        => All.FirstOrDefault(b => b.ConfiguredBy == surface)?.Id;

    /// <summary>
    /// The subset of <paramref name="facts"/> this boundary owns, read from the catalogue's own list of
    /// the surfaces that <em>are</em> it — declared once and read back here, rather than restated as a
    /// switch beside each later reading (principle 11). <c>surfaceOf</c> says what a fact states. With
    /// nothing owned, or an unknown boundary, the answer is empty.
    /// </summary>
    public static IEnumerable<T> OwnedBy<T>(
        string boundaryId, IEnumerable<T> facts, Func<T, ProjectSurface> surfaceOf)
    {
        // An unknown id and a boundary declared without Surfaces (Platform, Framework) both land
        // here as None and own nothing.
        var owned = Find(boundaryId)?.Surfaces ?? ProjectSurface.None;

        // HasFlag(None) is true for every value, so without this guard a None mask would match
        // every fact instead of none. A fact whose surface is None still passes when the mask is
        // set, since HasFlag(None) holds.
        return owned == ProjectSurface.None
            ? Array.Empty<T>()
            : facts.Where(f => owned.HasFlag(surfaceOf(f)));
    }
}
