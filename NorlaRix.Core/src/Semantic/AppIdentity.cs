namespace NorlaRix.Core.Semantic;

/// <summary>
/// The identity answer: what the application is called and what kind of application it is, with
/// the evidence it rests on. Same bookkeeping and staleness grading as <see cref="AppFeatures"/>.
/// </summary>
public sealed record AppIdentity : ISemanticAnswer
{
    public string Name { get; init; } = string.Empty;

    /// <summary>One of <see cref="AppDomainKinds"/>.</summary>
    public string Kind { get; init; } = string.Empty;
    public IReadOnlyList<string> Evidence { get; init; } = [];
    public IdentityConfidence Confidence { get; init; }
    public string Fingerprint { get; init; } = string.Empty;
    public DomainVocabulary Vocabulary { get; init; } = DomainVocabulary.Empty;
    public string Model { get; init; } = string.Empty;
    public string ProviderId { get; init; } = string.Empty;

    /// <summary>Zero marks a user-attached identity.</summary>
    public int EngineVersion { get; init; }
    public DateTimeOffset ComputedUtc { get; init; }
    public bool IsUserEdited { get; init; }

    public bool HasAnswer => Name.Length > 0;
    public bool HasName => HasAnswer;
}

/// <summary>The judged read of a stored identity; mirrors <see cref="FeaturesPlan"/>.</summary>
public sealed record IdentityPlan(
    IdentityState State,
    AppIdentity? Stored,
    string Fingerprint,
    double Retention = 1.0,
    int CurrentEngineVersion = 0)
{
    public bool CanCompute => SemanticStaleness.CanCompute(State);
    public bool IsStale => State == IdentityState.Stale;
    public bool HasDrifted => State == IdentityState.Drifted;

    public bool EngineIsOutdated =>
        CurrentEngineVersion > 0 && Stored is { EngineVersion: > 0 } s
        && s.EngineVersion < CurrentEngineVersion;
}

/// <summary>The staleness grade of one stored answer, and how much of its vocabulary survives.</summary>
public sealed record SemanticVerdict(IdentityState State, double Retention)
{
    /// <summary>Nothing usable was stored, so the plan carries no stored answer.</summary>
    public bool StoredIsMoot => State is IdentityState.Absent or IdentityState.Insufficient;
}

/// <summary>Everything the semantic layer knows of one repository, as one file stores it.</summary>
public sealed record SemanticCatalogue
{
    public string RepositoryRoot { get; init; } = string.Empty;
    public AppIdentity? App { get; init; }
    public AppFeatures? Features { get; init; }
    public AppGuidance? Guidance { get; init; }
}
