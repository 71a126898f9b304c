using Avalonia.Media;
using Avalonia.Media.Immutable;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Desktop.ViewModels;

/// <summary>
/// The presentation of code structure on a node.
/// A technology contributes its NAME - not a stack card - because
/// "PostgreSQL" on a node is legible at any size.
/// </summary>
internal static class NodeVisuals
{
    /// <summary>
    /// The dependency set at full detail: the addresses of the backing engines
    /// (each prefixed with its engine's name when there is more than one),
    /// followed by the platforms they are reached through.
    /// </summary>
    public static string TechnologyDetail(IReadOnlyList<TechnologyFact> technologies)
    {
        // An empty list short-circuits to an empty string, so a node with no technology facts
        // shows no sub-row text at all.
        if (technologies.Count == 0)
            return string.Empty;

        var engines = technologies
            .Where(t => (t.Role == TechnologyRole.Engine)).ToList();

        // An engine's own address rides with its name - a connection string
        // is a specific process, and the address is its part in the wire.
        var addressed = engines
            .Where(t => (!string.IsNullOrEmpty(t.Address)))
            .Select(t => (engines.Count > 1 ? t.Name + " @ " + t.Address : t.Address)).ToList();

        // Platforms are listed only when at least one backing engine exists; a set of platforms
        // alone yields an empty string here, unlike Technology and TechnologyName.
        List<string> surface = engines.Count == 0
            ? []
            : [.. technologies.Where(t => t.Role == TechnologyRole.Library).Select(t => t.Name)];

        var parts = new List<string>();

        if (addressed.Count > 0)
            parts.Add(string.Join(", ", addressed));

        if (surface.Count > 0)
            parts.Add("via " + string.Join(", ", surface));

        // With two engines at A and B and one platform P this reads "X @ A, Y @ B  ·  via P"; a
        // single engine drops its name and shows only its address.
        return string.Join("  ·  ", parts);
    }

    public static string Technology(IReadOnlyList<TechnologyFact> technologies)
    {
        if (technologies.Count == 0)
            return string.Empty;

        // An address names a specific process: a database server listens at
        // one place, and that is part of what the connection string says.
        var engines = technologies
            .Where(t => t.Role == TechnologyRole.Engine)
            .Select(t => t.Address is null ? t.Name : t.Name + " @ " + t.Address)
            .ToList();

        var surface = technologies
            .Where(t => t.Role == TechnologyRole.Library)
            .Select(t => t.Name)
            .ToList();

        // With no engine the platforms stand alone, with no "via" prefix, because there is nothing
        // for them to be reached from.
        if (engines.Count == 0)
            return string.Join(", ", surface);

        // Here only a null address drops the " @ " suffix; an empty address still appends it,
        // whereas TechnologyDetail skips empty addresses too.
        string text = string.Join(", ", engines);

        return surface.Count == 0
            ? text
            : text + "  ·  via " + string.Join(", ", surface);
    }

    /// <summary>
    /// What the technology sub-row reads, as plain text: the backing
    /// engines' names, or the platforms' names when there is no engine.
    /// </summary>
    public static string TechnologyName(IReadOnlyList<TechnologyFact> technologies)
    {
        if (technologies.Count == 0)
            return string.Empty;

        IReadOnlyList<string> engines = [.. technologies
            .Where(t => (t.Role == TechnologyRole.Engine))
            .Select(t => t.Name)];

        // Platforms are a fallback only: once any engine exists, platform names never appear in
        // this text.
        return string.Join(", ", engines.Count > 0
            ? engines
            : technologies.Where(t => t.Role == TechnologyRole.Library).Select(t => t.Name));
    }

    /// <summary>
    /// Dedicated ramps rather than the ring's own: these sit on the
    /// node body, and at caption size the ring's tokens lose contrast
    /// where that body is light (light mode).
    /// </summary>
    private static readonly IBrush Structural = new ImmutableSolidColorBrush(Color.Parse("#F59E0B"));
    private static readonly IBrush Declared = new ImmutableSolidColorBrush(Color.Parse("#22C55E"));
    private static readonly IBrush Convention = new ImmutableSolidColorBrush(Color.Parse("#94A3B8"));

    /// <summary>
    /// The structure a node is made of: its class and function counts,
    /// as quiet text without any colour.
    /// </summary>
    public static string Structure(NodeStructure s)
    {
        // A null or empty structure yields an empty string, so callers can bind it without a null
        // check.
        if (s is null || s.IsEmpty)
            return string.Empty;

        var parts = new List<string>(2);

        // Zero counts are omitted rather than shown as "0 classes"; N0 groups digits, so 1200
        // reads "1,200 classes".
        if (s.Classes > 0)
            parts.Add($"{s.Classes:N0} {(s.Classes == 1 ? "class" : "classes")}");

        if (s.Functions > 0)
            parts.Add($"{s.Functions:N0} {(s.Functions == 1 ? "function" : "functions")}");

        return string.Join("  ·  ", parts);
    }

    /// <summary>
    /// The main type's name, for the badge's label - and nothing else.
    /// Absent when the file's name already is that name: a file
    /// 'service.ts' declaring `export class Service { ... }` would
    /// otherwise say `SERVICE` twice.
    /// </summary>
    public static string PrimaryType(NodeStructure? s, string? fileName)
    {
        // Compare by the same fold on both sides: letters and digits only,
        // lower-cased, with the file's extension already stripped.
        static string Fold(string t)
            => new(t.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

        string type = s?.PrimaryType ?? string.Empty;

        // A type with no file name to compare against is suppressed rather than shown unchecked.
        if (type.Length == 0 || fileName is null)
            return string.Empty;

        // Per the Visual Language: never echo the file name.
        string fold = Fold(Path.GetFileNameWithoutExtension(fileName));
        // Fold makes "user_service.ts" and "UserService" both "userservice", so the type is
        // dropped; a different name such as "Repo" is returned unchanged.
        return Fold(type) == fold ? string.Empty : type;
    }

    /// <summary>
    /// An edge's tone among siblings - declared and registered fact reads
    /// green, structural reads amber, the rest reads gray.
    /// </summary>
    public static IBrush RoleTone(RoleEvidence evidence) => evidence switch
    {
        RoleEvidence.Declared or RoleEvidence.FileIdentity => Declared,
        RoleEvidence.Structural                          => Structural,
        _                                                => Convention
    };
}
