namespace NorlaRix.Core.Stacks.Containers;

/// <summary>
/// Whether a container subtree is considered runnable, with the evidence
/// strength behind the verdict and a human-readable reason (empty when no
/// decisive signal was found). Absence of a signal stays
/// <see cref="RunnableVerdict.No"/> with an empty <see cref="RunnableVerdict.Reason"/>.
/// </summary>
internal readonly record struct RunnableVerdict(bool Runnable, ContainerEvidence Evidence, string Reason)
{
    /// <summary>
    /// Record equality compares all three fields, so any non-runnable Structural verdict with an
    /// empty reason equals this.
    /// </summary>
    public static readonly RunnableVerdict No = new(false, ContainerEvidence.Structural, string.Empty);
}
