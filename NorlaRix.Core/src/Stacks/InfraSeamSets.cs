namespace NorlaRix.Core.Stacks;

/// <summary>
/// Language-agnostic infrastructure-seam unions for the whole solution. Each set is the
/// ordinal union of the matching list across every supplied <see cref="InfraSeams"/>, so
/// adding a stack's seams extends the vocabulary without touching this type.
/// </summary>
public sealed class InfraSeamSets
{
    /// <summary>
    /// Every set is built once here, so seams added to a stack after construction are not seen.
    /// Each call to Union walks the list again, so it must not be a single-pass sequence.
    /// </summary>
    internal InfraSeamSets(IReadOnlyList<InfraSeams> all)
    {
        // Each property takes its values only from the same-named list on InfraSeams. A new
        // category needs both a property and a line here, or it stays null.
        DbTypes = Union(all, static s => s.DbTypes);
        ExternalApiTypes = Union(all, static s => s.ExternalApiTypes);
        QueueTypes = Union(all, static s => s.QueueTypes);
        CacheTypes = Union(all, static s => s.CacheTypes);
        StorageTypes = Union(all, static s => s.StorageTypes);
        AuthTypes = Union(all, static s => s.AuthTypes);
        JobTypes = Union(all, static s => s.JobTypes);
        DbBases = Union(all, static s => s.DbBases);
        DbAnnotations = Union(all, static s => s.DbAnnotations);
        ApiBases = Union(all, static s => s.ApiBases);
        ApiTypes = Union(all, static s => s.ApiTypes);
        ApiAnnotations = Union(all, static s => s.ApiAnnotations);
        UiBases = Union(all, static s => s.UiBases);
        AuthBases = Union(all, static s => s.AuthBases);
        AuthAnnotations = Union(all, static s => s.AuthAnnotations);
        JobBases = Union(all, static s => s.JobBases);
        JobAnnotations = Union(all, static s => s.JobAnnotations);
        QueueAnnotations = Union(all, static s => s.QueueAnnotations);
        CacheAnnotations = Union(all, static s => s.CacheAnnotations);
    }

    public IReadOnlySet<string> DbTypes { get; }

    /// <summary>
    /// Union of every supplied stack's <see cref="InfraSeams.ExternalApiTypes"/> (outbound HTTP
    /// client types).
    /// </summary>
    public IReadOnlySet<string> ExternalApiTypes { get; }
    public IReadOnlySet<string> QueueTypes { get; }
    public IReadOnlySet<string> CacheTypes { get; }
    public IReadOnlySet<string> StorageTypes { get; }
    public IReadOnlySet<string> AuthTypes { get; }
    public IReadOnlySet<string> JobTypes { get; }
    public IReadOnlySet<string> DbBases { get; }

    /// <summary>
    /// Union of every supplied stack's <see cref="InfraSeams.DbAnnotations"/> (data-store
    /// access attributes).
    /// </summary>
    public IReadOnlySet<string> DbAnnotations { get; }

    /// <summary>
    /// Union of every supplied stack's <see cref="InfraSeams.ApiBases"/> (HTTP-handler base
    /// types). Kept separate from <see cref="ApiTypes"/>.
    /// </summary>
    public IReadOnlySet<string> ApiBases { get; }
    /// <summary>
    /// Separate from ApiBases and ApiAnnotations, so a name listed as a type does not match as a
    /// base class or attribute.
    /// </summary>
    public IReadOnlySet<string> ApiTypes { get; }

    /// <summary>
    /// Union of every supplied stack's <see cref="InfraSeams.ApiAnnotations"/> (HTTP API
    /// attributes). Kept separate from <see cref="ApiBases"/>.
    /// </summary>
    public IReadOnlySet<string> ApiAnnotations { get; }
    /// <summary>
    /// Only base types are collected for UI; there is no UI type or annotation set.
    /// </summary>
    public IReadOnlySet<string> UiBases { get; }
    public IReadOnlySet<string> AuthBases { get; }
    public IReadOnlySet<string> AuthAnnotations { get; }
    public IReadOnlySet<string> JobBases { get; }
    public IReadOnlySet<string> JobAnnotations { get; }
    public IReadOnlySet<string> QueueAnnotations { get; }
    public IReadOnlySet<string> CacheAnnotations { get; }

    /// <summary>
    /// Flattens one list from every stack and dedupes with ordinal comparison, so case variants
    /// stay distinct ("DbContext" and "dbcontext" are two entries) and duplicates across stacks
    /// collapse. An empty input list yields empty sets. The result is a HashSet behind a read-only
    /// interface.
    /// </summary>
    private static IReadOnlySet<string> Union(
        IEnumerable<InfraSeams> all, Func<InfraSeams, IReadOnlyList<string>> pick) =>
        all.SelectMany(pick).ToHashSet(StringComparer.Ordinal);
}
