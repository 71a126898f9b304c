using System.Security.Cryptography;
using System.Text;

namespace NorlaRix.Core.Semantic;

/// <summary>
/// The compare KEY for product comparison. It is content-addressed from the domain vocabulary alone, so
/// the quantitative comparison is deterministic and out of the LLM's hands.
/// </summary>
public static class SemanticFingerprint
{
    public static string Of(DomainVocabulary vocabulary)
    {
        // No signals means no key: an empty string, never a hash of empty sections.
        if (vocabulary.SignalCount == 0) return string.Empty;

        var sb = new StringBuilder();
        Append(sb, "lang", new[] { vocabulary.Language });
        Append(sb, "surf", new[] { vocabulary.Surfaces });
        Append(sb, "fw", vocabulary.Frameworks);
        Append(sb, "ent", vocabulary.Entities);
        Append(sb, "route", vocabulary.Routes);
        Append(sb, "calls", vocabulary.ConsumedRoutes);
        Append(sb, "page", vocabulary.Pages);
        // Screens enter the hash only when there are any. A fingerprint of a routed stack is therefore
        // BYTE-FOR-BYTE the one it was before this field existed, and existing references stay valid.
        if (vocabulary.Screens.Count > 0)
            Append(sb, "screen", vocabulary.Screens);
        // Apps come after the optional screen section; reordering any Append call changes every
        // existing fingerprint.
        Append(sb, "app", vocabulary.Apps);

        return Digest(sb);
    }

    /// <summary>A COARSER fingerprint — structural identity only, with the catalog (entities, routes,
    /// pages) left out. It is a near-miss SIGNAL, not a compare KEY: two systems that share the same
    /// languages, surfaces, frameworks and apps but model a wholly different CATALOG appear isomorphic here and
    /// divergent in <see cref="Of"/>. Computed side by side so a report can say half the verdict without
    /// either number being mistaken for the other.</summary>
    public static string Coarse(DomainVocabulary vocabulary)
    {
        if (vocabulary.SignalCount == 0) return string.Empty;

        var sb = new StringBuilder();
        // A distinct leading tag keeps a coarse digest from ever matching a full one built from
        // the same fields.
        Append(sb, "coarse", Array.Empty<string>());
        Append(sb, "lang", new[] { vocabulary.Language });
        Append(sb, "surf", new[] { vocabulary.Surfaces });
        Append(sb, "fw", vocabulary.Frameworks);
        Append(sb, "app", vocabulary.Apps);

        return Digest(sb);
    }

    /// <summary>
    /// Only the first 16 hex characters, 64 bits of the SHA-256, are kept; changing Width changes
    /// every stored key.
    /// </summary>
    private static string Digest(StringBuilder sb) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).Substring(0, Width);

    /// <summary>Field-order-stable so unchanged fields don't churn the key.</summary>
    private static void Append(StringBuilder sb, string tag, IReadOnlyList<string> values)
    {
        // The tag starts every section and the unit separator ends every value, so values moved
        // between fields or split differently yield different text. A value containing the
        // separator itself could still alias.
        sb.Append(tag).Append(Separator);
        foreach (var v in values) sb.Append(v).Append(Separator);
        // The newline closes the section, so an empty list still contributes its tag.
        sb.Append('\n');
    }

    public const int Width = 16;
    private const char Separator = '\u001F';
}
