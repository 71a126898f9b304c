namespace NorlaRix.Core.Semantic;

/// <summary>
/// One feature's assignment to one file: why this file serves this feature, read
/// structurally. <c>Reason</c> is the citation a reader is given in lieu of the claim —
/// <c>handles route:/api/orders/{id}</c>, or <c>imports IOrdersService from
/// app/features/orders/orders.service.ts</c>.
/// </summary>
public sealed record FeatureFact(string Feature, FeatureEvidence Evidence, string Reason)
{
    /// <summary>
    /// How many import edges separate the file from the seed that established the fact.
    /// Zero means the file declares the feature itself. Carried so a consumer can weight a
    /// long-travelled answer below an adjacent one.
    /// </summary>
    public int Hops { get; init; }
}

/// <summary>
/// What one feature reached, with how much of that it declared for itself.
/// </summary>
public sealed record FeatureProvenance(string Feature, int Total, int Declared, int Reached)
{
    /// <summary>The share of the feature's files that declared it, 0–100.</summary>
    public int DeclaredPercent => Total == 0 ? 0 : (int)Math.Round(Declared * 100.0 / Total);

    /// <summary>One human-readable line: the name, the count, and how they were established.</summary>
    public string Summary()
    {
        // Holds at most two parts. Example: Declared 3, Reached 2, Total 5 gives "Orders ×5 — 3
        // declare a seed, 2 reached from one"; with both counts zero it gives only "Orders ×5".
        // Provenance counts Derived evidence under Declared.
        var established = new List<string>(2);
        if (Declared > 0) established.Add($"{Declared} declare a seed");
        if (Reached > 0) established.Add($"{Reached} reached from one");
        return established.Count == 0 ? $"{Feature} ×{Total}"
            : $"{Feature} ×{Total} — {string.Join(", ", established)}";
    }
}

/// <summary>
/// The assembled feature map: each file with the features it was filed under, each with
/// a reason to check rather than a score to trust.
/// </summary>
public sealed class FeatureMap
{
    /// <summary>The catch-all for what no seed reached; labelled rather than guessed.</summary>
    public const string SharedName = "Shared";

    // File-keyed; values never empty.
    private readonly Dictionary<string, List<FeatureFact>> _byFile;

    /// <summary>The feature names, in the order the map was built with.</summary>
    public IReadOnlyList<string> Features { get; }

    /// <summary>Files that received at least one fact.</summary>
    public int Count => _byFile.Count;

    /// <summary>Every file the map was computed over, including unassigned ones.</summary>
    public int TotalFiles { get; }

    /// <summary>Files that received no fact at all.</summary>
    public int UnassignedCount => Math.Max(0, TotalFiles - _byFile.Count);

    /// <summary>How many seeds were dropped for claiming too much.</summary>
    public int DroppedByCap { get; init; }

    /// <summary>The seeds set aside as omnipresent.</summary>
    public IReadOnlyList<string> OmnipresentSeeds { get; init; } = Array.Empty<string>();

    /// <summary>How many were dropped by the hop limit.</summary>
    public int DroppedByHopLimit { get; init; }

    /// <summary>True when the map holds no feature.</summary>
    public bool IsEmpty => Features.Count == 0;

    /// <summary>Every file with at least one fact, with those facts.</summary>
    public IEnumerable<KeyValuePair<string, IReadOnlyList<FeatureFact>>> Facts =>
        _byFile.Select(kv => new KeyValuePair<string, IReadOnlyList<FeatureFact>>(kv.Key, kv.Value));

    /// <summary>
    /// Internal, so maps are built only inside this assembly. The dictionary is kept by reference,
    /// not copied, so the caller must not change it afterwards.
    /// </summary>
    internal FeatureMap(IReadOnlyList<string> features,
        Dictionary<string, List<FeatureFact>> byFile, int totalFiles)
    {
        Features = features;
        // Keys must already be in Norm form, because FactsForFile normalises only the path it is
        // asked about. Each list must hold at least one fact for Count and UnassignedCount to mean
        // what they say.
        _byFile = byFile;
        // TotalFiles is not checked against the dictionary; if it is smaller than the number of
        // keyed files, UnassignedCount clamps the difference to 0 rather than going negative.
        TotalFiles = totalFiles;
    }

    /// <summary>
    /// One shared instance with no features and zero files: IsEmpty is true, UnassignedCount is 0,
    /// and every lookup returns an empty list.
    /// </summary>
    public static readonly FeatureMap Empty = new(Array.Empty<string>(),
        new Dictionary<string, List<FeatureFact>>(StringComparer.OrdinalIgnoreCase), 0);

    /// <summary>The facts recorded for one file.</summary>
    public IReadOnlyList<FeatureFact> FactsForFile(string? filePath)
        => !string.IsNullOrEmpty(filePath) && _byFile.TryGetValue(Norm(filePath), out var facts)
            ? facts : new List<FeatureFact>();

    /// <summary>The features one file was filed under.</summary>
    public IReadOnlyList<string> FeaturesForFile(string? filePath)
        => FactsForFile(filePath).Select(f => f.Feature).ToList();

    /// <summary>Each file's fact for one feature, in the same order as <see cref="Facts"/>.</summary>
    public IEnumerable<KeyValuePair<string, FeatureFact>> FilesOf(string feature)
        => _byFile.SelectMany(kv => kv.Value.Where(f => string.Equals(f.Feature, feature, StringComparison.Ordinal))
            .Select(f => new KeyValuePair<string, FeatureFact>(kv.Key, f)));

    /// <summary>
    /// The composition of every inferred feature: its coverage, and how much of that was
    /// declared rather than reached. Ordered by coverage, then by name.
    /// </summary>
    public IReadOnlyList<FeatureProvenance> Provenance()
        => _byFile.Values
            .SelectMany(v => v)
            .GroupBy(f => f.Feature, StringComparer.Ordinal)
            .Select(g => new FeatureProvenance(
                g.Key,
                Total: g.Count(),
                Declared: g.Count(x => x.Evidence is FeatureEvidence.Seed or FeatureEvidence.UserAssigned),
                Reached: g.Count(x => x.Evidence == FeatureEvidence.Reached)))
            .OrderByDescending(p => p.Total)
            .ThenBy(p => p.Feature, StringComparer.Ordinal)
            .ToList();

    /// <summary>Forward slashes; the keys are relative repo paths on every platform.</summary>
    public static string Norm(string path) => path.Replace('\\', '/');
}
