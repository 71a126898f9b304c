namespace NorlaRix.Core.Relationships;

/// <summary>
/// Per-symbol structural summary. Counts drive the size split; the primary
/// type name drives the readable second line of a node.
/// </summary>
public sealed record NodeStructure(int Classes, int Functions, string PrimaryType)
{
    public bool IsEmpty => Classes == 0 && Functions == 0 && PrimaryType.Length == 0;

    /// <summary>
    /// Counts add and the first non-empty PrimaryType wins. For example, (1,3,"A") merged with
    /// (2,0,"B") gives (3,3,"A").
    /// </summary>
    public NodeStructure Merge(NodeStructure other) =>
        new(Classes + other.Classes,
            Functions + other.Functions,
            PrimaryType.Length > 0 ? PrimaryType : other.PrimaryType);
}
