using NorlaRix.Core.Relationships;

namespace NorlaRix.Core.GitDiff;

/// <summary>What a diff did to the CODE — definitions appearing and disappearing, calls added or
/// dropped — as opposed to what it did to the lines.</summary>
public sealed record CodeChange
{
    /// <summary>
    /// Kind, Status and Title are required, so every object initializer must set them. The other
    /// members may be left out.
    /// </summary>
    public required ChangeKind Kind { get; init; }

    public required ChangeStatus Status { get; init; }

    /// <summary>The symbol's own name — "A calls B" reads as the change itself, and names the ends.</summary>
    public required string Title { get; init; }

    /// <summary>A boundary's technology detail.</summary>
    public string Detail { get; init; } = string.Empty;

    /// <summary>
    /// These three stay null when not set, unlike the string members, which default to empty.
    /// </summary>
    public string? RelativePath { get; init; }

    public string? NodeId { get; init; }

    public string? TargetNodeId { get; init; }

    /// <summary>Definition bodies BEFORE and AFTER the change.</summary>
    public string BeforeCode { get; init; } = string.Empty;

    public string AfterCode { get; init; } = string.Empty;

    /// <summary>The GRAMMAR's word for what the definition's body IS, e.g. `template_declaration`.</summary>
    public string GrammarHint { get; init; } = string.Empty;
}
