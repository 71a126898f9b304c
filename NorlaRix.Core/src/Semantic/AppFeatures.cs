namespace NorlaRix.Core.Semantic;

/// <summary>
/// The Identity Abstraction's feature proposal: 3–9 concepts that make
/// THIS application distinctive — the nine are the upper bound, not a
/// quota. A command center serving a real call-control organisation
/// carries hunt groups (127 and counting on production bare metal), trunks,
/// announcement templates, whisper, caller-id drip delete, timezones and
/// an immutable call-flow version history: the nine must make room for
/// how real a product gets, and a name still fits one line or still gets
/// cut (LanguageModels.md).
///
/// Honest sibling of <see cref="DomainVocabulary"/>: when the value is not
/// earned it SAYS SO — <see cref="HasFeatures"/> is false and the UI keeps
/// its boot-scan placeholder instead of shipping nine hollow chips.
///
/// Immutable, C# 15 <c>with</c> discipline, <see cref="ISemanticAnswer"/> —
/// the SAME retention and staleness grading as the vocabulary: one notion
/// of "how true the semantic layer still is", not one per consumer.
/// </summary>
public sealed record AppFeatures : ISemanticAnswer
{
    /// <summary>A chip name must read at a glance in the fixed columns.</summary>
    public const int MaxNameLength = 40;

    /// <summary>The product ceiling. A project earning more is overclaiming.</summary>
    public const int MaxFeatures = 9;

    /// <summary>
    /// Non-null empties mean a bare `new AppFeatures()` reports HasFeatures false instead of
    /// failing on Definitions.Count.
    /// </summary>
    public AppFeatures()
    {
        Definitions = Array.Empty<FeatureDefinition>();
        Fingerprint = string.Empty;
        Vocabulary = DomainVocabulary.Empty;
        Model = string.Empty;
        ProviderId = string.Empty;
    }

    public IReadOnlyList<FeatureDefinition> Definitions { get; init; }

    /// <summary>
    /// The vocabulary vector this rode in on — bookkeeping, not evidence.
    /// Deliberately NOT part of <see cref="AbstractionFingerprint"/>:
    /// vocabulary evidence (ownership + page count) moves between machines
    /// (Windows 35→46, Linux 14→52 per AbstractionReference.md) and
    /// embedding it would make every machine treat every other machine's
    /// good result as stale. Features depend on vocabulary TEXT — that IS
    /// in the key; with it unchanged, vocabulary drift leaves the features
    /// fresh.
    /// </summary>
    public string Fingerprint { get; init; }

    /// <summary>See <see cref="Fingerprint"/>.</summary>
    public DomainVocabulary Vocabulary { get; init; }

    public string Model { get; init; }
    public string ProviderId { get; init; }
    /// <summary>
    /// Zero marks a user-attached set. FeaturesPlan.EngineIsOutdated never flags a stored version
    /// of zero.
    /// </summary>
    public int EngineVersion { get; init; }
    /// <summary>
    /// Left unset, this is DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset ComputedUtc { get; init; }

    /// <summary>
    /// True when a USER wrote this feature set: attached by a user-selected
    /// provider (EngineVersion 0 — never successful machine work) or edited
    /// in the review card. The ONE record-level override in the identity
    /// layer, dual-key by design: the bundled demo carries a literal
    /// fingerprint (fires on ANY project) AND this flag — valid but never
    /// machine-computed, so on a real project it is Stale (recompute
    /// offered) rather than sealed as Valid. A graded claim; the builtin
    /// match-all fingerprint alone would mark everything Valid forever.
    /// </summary>
    public bool IsUserEdited { get; init; }

    /// <summary>
    /// True from one definition upward. MaxFeatures and MaxNameLength are not enforced by this
    /// record.
    /// </summary>
    public bool HasFeatures => Definitions.Count > 0;

    /// <summary>
    /// Explicit implementation: HasAnswer is reachable only through ISemanticAnswer and always
    /// mirrors HasFeatures.
    /// </summary>
    bool ISemanticAnswer.HasAnswer => HasFeatures;
}
