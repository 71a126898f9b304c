/*
 * Turns a provider's JSON reply into an AppIdentity, or into null when the reply is blank, not
 * valid JSON, not an object, names a kind AppDomainKinds does not know, or has no non-blank name.
 * Confidence and evidence are lenient: unreadable values become Unknown or an empty list instead
 * of refusing the reply. The caller's fingerprint, provider, model and time are copied onto the
 * result, which is marked as not user-edited.
 */
using System.Text.Json;

namespace NorlaRix.Semantic.Tasks.AppIdentity;

using NorlaRix.Core.Semantic;

/// <summary>
/// Validates the model's answer before caring about its content. A kind that is not on
/// the fixed list is refused.
/// </summary>
public static class IdentityParser
{
    private const int MaxEvidence = 4;
    private const int MaxEvidenceLength = 120;

    public static AppIdentity? Parse(string json, string fingerprint, string providerId, string model, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        JsonElement root;
        // Clone detaches the root from the JsonDocument, which is disposed when the try block
        // ends; any parse exception maps to null.
        try { using JsonDocument doc = JsonDocument.Parse(json); root = doc.RootElement.Clone(); }
        catch { return null; }
        if (root.ValueKind != JsonValueKind.Object) return null;

        string? kind = ReadString(root, "kind");
        // A missing or non-string kind reaches IsKnown as null, and only kinds it accepts pass.
        if (!AppDomainKinds.IsKnown(kind)) return null;

        string? name = ReadString(root, "name")?.Trim();
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Long names are cut to 60 characters and then right-trimmed, so a cut that lands just
        // after a space yields fewer than 60.
        if (name.Length > 60) name = name[..60].TrimEnd();

        IReadOnlyList<string> evidence = ReadEvidence(root);

        return new AppIdentity
        {
            Name = name,
            Kind = kind!,
            Evidence = evidence,
            Confidence = ReadConfidence(root),
            Fingerprint = fingerprint,
            Model = model ?? string.Empty,
            ProviderId = providerId,
            EngineVersion = SemanticEngine.Version,
            ComputedUtc = nowUtc,
            IsUserEdited = false,
        };
    }

    /// <summary>
    /// A property that is missing or not a JSON string reads as null; numbers are not converted.
    /// </summary>
    private static string? ReadString(JsonElement root, string name)
        => root.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " High " gives High; anything else,
    /// including a missing field, gives Unknown.
    /// </summary>
    private static IdentityConfidence ReadConfidence(JsonElement root)
        => ReadString(root, "confidence")?.Trim().ToLowerInvariant() switch
        {
            "high" => IdentityConfidence.High,
            "medium" => IdentityConfidence.Medium,
            "low" => IdentityConfidence.Low,
            _ => IdentityConfidence.Unknown,
        };

    private static IReadOnlyList<string> ReadEvidence(JsonElement root)
    {
        if (!root.TryGetProperty("evidence", out JsonElement value) || value.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        var list = new List<string>();
        foreach (JsonElement item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String) continue;
            string? text = item.GetString()?.Trim();
            if (string.IsNullOrEmpty(text)) continue;
            list.Add(text.Length > MaxEvidenceLength ? text[..MaxEvidenceLength] : text);
            // Non-string and blank items are skipped without counting, each kept item is cut to
            // 120 characters, and reading stops once 4 are kept; six valid strings keep the first
            // four.
            if (list.Count == MaxEvidence) break;
        }
        return list;
    }
}
