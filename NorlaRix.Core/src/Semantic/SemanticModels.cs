namespace NorlaRix.Core.Semantic;

/// <summary>
/// How firm the basis for an identity is. Not how <i>true</i> it is — people have been
/// confidently wrong while reading code, and the confidence that comes out of that was
/// not wrong about deserving to be shown.
/// </summary>
public enum IdentityConfidence
{
    /// <summary>
    /// Unknown means no basis was assessed at all.
    /// </summary>
    Unknown,
    /// <summary>A name or a heuristic, with nothing backing it up.</summary>
    Low,
    /// <summary>One independent piece of evidence.</summary>
    Medium,
    /// <summary>Two independent pieces, which point the same way.</summary>
    High,
}

/// <summary>
/// Where an identity stands against the current source; Edited marks a user-set answer.
/// </summary>
public enum IdentityState
{
    Absent,
    Fresh,
    Drifted,
    Stale,
    Edited,
    Insufficient,
    Unknown,
}
