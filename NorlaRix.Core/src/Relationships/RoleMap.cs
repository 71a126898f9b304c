using System.Collections.Generic;
using System.Linq;

namespace NorlaRix.Core.Relationships;

/// <summary>
/// <para>A read-only, path-keyed map from a file to its mechanical <see cref="RoleFact"/> — the single home of the resolved role.</para>
/// <para>Never fails a caller: an empty map simply means nothing resolved — <see cref="ForFile"/> <para>and <see cref="FactForFile"/></para> return <see cref="Models.SymbolRole.Plain"/> / <c>null</c>.</para>
/// </summary>
public sealed class RoleMap
{
    /// <summary>Truly empty; safe to share.</summary>
    public static readonly RoleMap Empty = new RoleMap(new Dictionary<string, RoleFact>(System.StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Keys come from Norm, so a lookup must pass through Norm too; backslash and forward-slash
    /// spellings of one path then hit the same entry.
    /// </summary>
    private readonly Dictionary<string, RoleFact> _byFile; // normalized path → fact

    /// <summary>
    /// The dictionary is kept as given, not copied, so its comparer decides case matching for every
    /// lookup.
    /// </summary>
    internal RoleMap(Dictionary<string, RoleFact> byFile) => _byFile = byFile;

    public int Count => _byFile.Count;

    /// <summary>
    /// Projects each fact down to its role only; the evidence stays reachable through Facts.
    /// </summary>
    public IEnumerable<KeyValuePair<string, Models.SymbolRole>> Entries => _byFile.Select(kv => new KeyValuePair<string, Models.SymbolRole>(kv.Key, kv.Value.Role));

    public IEnumerable<KeyValuePair<string, RoleFact>> Facts => _byFile;

    /// <summary>The full resolved record for <paramref name="filePath"/> — role
    /// <para>plus the rule/evidence that produced it — or <c>null</c> if unclassified. Tooling reads this; normal navigation uses
    /// <see cref="ForFile"/>.</para></summary>
    public RoleFact? FactForFile(string filePath) => string.IsNullOrEmpty(filePath) ? null : _byFile.GetValueOrDefault(Norm(filePath));

    /// <summary>How the scan's known roles came to be: per role, how many files carried it and how many of those
    /// were <see cref="RoleEvidence.Declared"/>. Ordered most-populated first (role name breaks ties) so the answer is stable across runs.</summary>
    public IReadOnlyList<RoleProvenance> Provenance() => _byFile.Values
        .GroupBy(f => f.Role)
        .Select(g => new RoleProvenance(g.Key,
            Total: g.Count(),
            Declared: g.Count(f => f.Evidence == RoleEvidence.Declared),
            FileIdentity: g.Count(f => f.Evidence == RoleEvidence.FileIdentity),
            Structural: g.Count(f => f.Evidence == RoleEvidence.Structural),
            Convention: g.Count(f => f.Evidence == RoleEvidence.Convention)))
        .OrderByDescending(r => r.Total)
        .ThenBy(r => r.Role.ToString(), System.StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// An empty path, or one with no entry, yields Plain rather than null, so callers never need a
    /// null check.
    /// </summary>
    public Models.SymbolRole ForFile(string filePath) => FactForFile(filePath)?.Role ?? Models.SymbolRole.Plain;

    // Single canonical key form: backslashes become forward slashes.
    internal static string Norm(string path) => path.Replace('\\', '/');
}
