using System.Text.Json;
using NorlaRix.Core.Semantic;

namespace NorlaRix.Semantic.Tasks.AppGuidance;

/// <summary>
/// Validates the model's reading of the findings.
///
/// A finding id is used to render a paragraph against a specific, measured
/// result. A near-miss here does not fail to find something — it puts an
/// explanation next to the wrong number, which is a lie rather than a gap. The
/// parser is STRICT: only ids this run actually produced are honoured, and
/// everything else is dropped.
///
/// Unusable guidance never blocks the measurements: an empty result simply
/// means the page is what it was before this feature.
/// </summary>
public static class GuidanceParser
{
    /// <summary>
    /// Returns the reading to show, or <see langword="null"/> if the model's
    /// answer cannot be used — in which case the advice page shows the warnings
    /// exactly as measured, which is always a complete answer on its own.
    /// </summary>
    public static NorlaRix.Core.Semantic.AppGuidance? Parse(
        string? json,
        IReadOnlyCollection<string> allowedCheckIds,
        string providerId,
        string model,
        DateTimeOffset nowUtc)
    {
        // Null, empty or whitespace replies mean no guidance, and the page shows only the
        // measurements.
        if (string.IsNullOrWhiteSpace(json))
            return null;

        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Clone lets the root outlive the disposed document; without it, reading root after
            // the using block would fail.
            root = doc.RootElement.Clone();
        }
        catch
        {
            return null;
        }

        // "order" is optional but "notes" is required, matching the schema's required list.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("notes", out var notes)
            || notes.ValueKind != JsonValueKind.Array)
            return null;

        // Ordinal comparison: "Order" and "order" are different ids.
        var allowed = new HashSet<string>(allowedCheckIds, StringComparer.Ordinal);
        var accepted = new List<GuidanceNote>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var note in notes.EnumerateArray())
        {
            // The cap of 24 matches the schema's maxItems and counts accepted notes only, so
            // rejected entries do not use up the budget.
            if (accepted.Count >= 24)
                break;

            if (note.ValueKind != JsonValueKind.Object)
                continue;

            var id = ReadString(note, "id")?.Trim();
            // The id is trimmed before lookup, so surrounding whitespace is forgiven but any other
            // difference is not. The first note for an id wins and later duplicates are dropped.
            if (id is null || !allowed.Contains(id) || !seen.Add(id))
                continue;

            var text = ReadString(note, "explanation")?.Trim();
            if (string.IsNullOrWhiteSpace(text))
                continue;

            // Over-long text is cut to 320 characters and marked with "…", so a note can end up at
            // up to 321 characters.
            if (text.Length > 320)
                text = text[..320].TrimEnd() + "…";

            accepted.Add(new GuidanceNote(id, text));
        }

        // Notes without any usable ones give null even if "order" was valid, so an order alone is
        // never stored.
        if (accepted.Count == 0)
            return null;

        return new NorlaRix.Core.Semantic.AppGuidance
        {
            Notes = accepted,
            Order = ReadOrder(root, allowed),
            Model = model ?? string.Empty,
            ProviderId = providerId,
            EngineVersion = GuidanceEngine.Version,
            ComputedUtc = nowUtc,
        };
    }

    /// <summary>
    /// A missing or non-array "order" gives an empty list, not a failure. Ids follow the same
    /// exact-match and first-wins rules as notes but do not need a matching note.
    /// </summary>
    private static IReadOnlyList<string> ReadOrder(JsonElement root, HashSet<string> allowed)
    {
        if (!root.TryGetProperty("order", out var order) || order.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var accepted = new List<string>();

        foreach (var id in order.EnumerateArray())
        {
            if (id.ValueKind != JsonValueKind.String) continue;

            var text = id.GetString()?.Trim();
            if (text is { Length: > 0 } && allowed.Contains(text) && seen.Add(text))
                accepted.Add(text);
        }

        return accepted;
    }

    private static string? ReadString(JsonElement root, string name)
        => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
