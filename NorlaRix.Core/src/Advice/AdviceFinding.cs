namespace NorlaRix.Core.Advice;

/// <summary>One check that raised advice: how many things tripped it, the summary, and the evidence shown.</summary>
/// <param name="Hidden">How many evidence items were measured beyond the ones shown.</param>
public sealed record AdviceFinding(string CheckId, int Count, string Summary, IReadOnlyList<AdviceEvidence> Evidence, int Hidden);

/// <summary>A check that could not run, and why.</summary>
public sealed record AdviceSkip(string CheckId, string Reason);

/// <summary>An area that no check covers, and why.</summary>
public sealed record AdviceBlindSpot(string Title, string Reason);

/// <summary>How far one advice run reached.</summary>
public sealed record AdviceScope
{
    public static AdviceScope Empty { get; } = new();

    public string Root { get; init; } = string.Empty;
    public int IndexedFiles { get; init; }
    public int SourceFiles { get; init; }
    public int TestFiles { get; init; }
    public int Callables { get; init; }
    public int GraphNodes { get; init; }
    public int GraphTotalNodes { get; init; }
    public bool GraphTruncated { get; init; }
    public int CommitsScanned { get; init; }
    public int CommitsSkippedAsSweeps { get; init; }
    public DateTimeOffset? IndexedAtUtc { get; init; }
}
