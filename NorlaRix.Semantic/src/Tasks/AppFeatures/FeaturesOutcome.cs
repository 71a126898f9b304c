namespace NorlaRix.Semantic.Tasks.AppFeatures;

/// <summary>The Row's terminal state from the features profiler.</summary>
public sealed record FeaturesOutcome(
    NorlaRix.Core.Semantic.FeaturesPlan Plan,
    NorlaRix.Core.Semantic.AppFeatures? Features,
    SemanticFailure Failure,
    string? Detail,
    decimal? CostUsd,
    bool CostIsNotional,
    System.TimeSpan Duration)
{
    /// <summary>Whether features were produced without a failure.</summary>
    public bool Changed => Failure == SemanticFailure.None && Features is not null;
}
