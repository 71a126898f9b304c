/*
 * Bundles type shapes with call facts; Files defaults to empty.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Abstractions;

public sealed record AstFacts(IReadOnlyList<TypeShape> Types, IReadOnlyList<CallFact> CallSites)
{
    public IReadOnlyList<string> Files { get; init; } = [];
    /// <summary>
    /// Shared instance holding no entries.
    /// </summary>
    public static readonly AstFacts Empty = new([], []);
}
