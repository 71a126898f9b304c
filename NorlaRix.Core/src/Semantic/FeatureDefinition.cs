namespace NorlaRix.Core.Semantic;

/// <summary>
/// Defines a feature by its seed node identifiers.
/// </summary>
public sealed record FeatureDefinition(
    string Name,
    IReadOnlyList<string> SeedIds);
