namespace NorlaRix.Core.Semantic;

/// <summary>
/// Why a class was placed in a feature.
///
/// A feature most of the app's classes cannot reach is an <i>absence</i> of evidence,
/// not the presence of evidence against it. Conflating the two is what let two hundred
/// classes dump themselves into whichever feature sorted first.
/// </summary>
public enum FeatureEvidence
{
    /// <summary>The user put it here, so the analysis must not move it.</summary>
    UserAssigned,
    /// <summary>Its own route or class name, as declared in the source.</summary>
    Seed,
    /// <summary>Reached from this feature and no other — explained, not guessed.</summary>
    Reached,
    /// <summary>Reached from more than one feature, or not from any.</summary>
    Shared,
}
