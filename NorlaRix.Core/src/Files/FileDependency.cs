using NorlaRix.Core.Relationships;

namespace NorlaRix.Core.Files;

/// <summary>One file depending on another: the relation, how many times it was seen, and the symbols it went through.</summary>
public sealed record FileDependency
{
    public required string From { get; init; }
    public required string To { get; init; }
    public RelationKind Kind { get; init; }
    public int Weight { get; init; }
    public IReadOnlyList<string> Via { get; init; } = [];
}
