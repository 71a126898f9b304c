using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// A bounded store of records the stack reads and writes — a database table, a document-store
/// collection, a search index. Each stack names these differently ("entity", "table",
/// "collection"); the model should not have to.
/// </summary>
public sealed record DataEntity(
    string Name,
    string Source,
    IReadOnlyList<string> Fields,
    IReadOnlyList<EntityRelation> Relations,
    string SourceFile) : ISourceAttributed
{
    /// <summary>
    /// Relations follow an arrow, comma-separated and rendered by their own ToString. With no
    /// relations, only the name is shown.
    /// </summary>
    public override string ToString() => Relations.Count == 0
        ? Name
        : $"{Name} → {string.Join(", ", Relations)}";
}
