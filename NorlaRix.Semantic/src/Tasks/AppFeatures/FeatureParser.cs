using System.Text.Json;
using NorlaRix.Core.Semantic;

namespace NorlaRix.Semantic.Tasks.AppFeatures;

/// <summary>
/// Validates the model's grouping. A seed id is kept only when it is one of the ids this run
/// handed in, exactly; a feature left without seeds is dropped.
/// </summary>
public static class FeatureParser
{
    /// <summary>
    /// Returns null for empty text, invalid JSON, a root without a "features" array, or features
    /// of which none survive; an empty "features" array is a valid answer of nothing.
    /// </summary>
    public static NorlaRix.Core.Semantic.AppFeatures? Parse(
        string? json,
        IReadOnlyCollection<string> allowedSeedIds,
        string fingerprint,
        string providerId,
        string? model,
        DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        JsonElement root;
        try { using var doc = JsonDocument.Parse(json); root = doc.RootElement.Clone(); }
        catch { return null; }

        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("features", out var features)
            || features.ValueKind != JsonValueKind.Array)
            return null;

        // Ordinal, as in GuidanceParser: "Order" and "order" are different nouns.
        var allowed = new HashSet<string>(allowedSeedIds, StringComparer.Ordinal);
        var accepted = new List<FeatureDefinition>();
        foreach (var feature in features.EnumerateArray())
        {
            if (accepted.Count == NorlaRix.Core.Semantic.AppFeatures.MaxFeatures) break;
            if (feature.ValueKind != JsonValueKind.Object) continue;

            var name = ReadString(feature, "name")?.Trim();
            if (string.IsNullOrWhiteSpace(name)) continue;
            if (name.Length > NorlaRix.Core.Semantic.AppFeatures.MaxNameLength)
                name = name[..NorlaRix.Core.Semantic.AppFeatures.MaxNameLength].TrimEnd();

            var seeds = new List<string>();
            if (feature.TryGetProperty("seeds", out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var seed in list.EnumerateArray())
                    if (seed.ValueKind == JsonValueKind.String && seed.GetString()?.Trim() is { Length: > 0 } id
                        && allowed.Contains(id) && !seeds.Contains(id))
                        seeds.Add(id);

            if (seeds.Count > 0) accepted.Add(new FeatureDefinition(name, seeds));
        }

        if (accepted.Count == 0 && features.GetArrayLength() > 0) return null;

        return new NorlaRix.Core.Semantic.AppFeatures
        {
            Definitions = accepted,
            Fingerprint = fingerprint,
            Model = model ?? string.Empty,
            ProviderId = providerId,
            EngineVersion = FeatureEngine.Version,
            ComputedUtc = nowUtc,
            IsUserEdited = false,
        };
    }

    private static string? ReadString(JsonElement root, string name)
        => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
