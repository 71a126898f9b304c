/*
 * Records one place in a file where a named target is referenced, with its caller, receiver,
 * snippet and call conditions.
 */
namespace NorlaRix.Core.Models;

public sealed record SymbolReference
{
    // Surrogate key; 0 until assigned.
    public long Id { get; init; }
    public required string TargetName { get; init; }
    public required string FilePath { get; init; }
    public required int Line { get; init; }
    public string? FromSymbolFullName { get; init; }
    public ReceiverKind ReceiverKind { get; init; }
    public string? ReceiverType { get; init; }
    public string Snippet { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty array, so a reference built without conditions still has a list.
    /// </summary>
    public IReadOnlyList<CallCondition> Conditions { get; init; } = System.Array.Empty<CallCondition>();
}
