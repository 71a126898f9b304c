namespace NorlaRix.Core.Stacks;

/// <summary>
/// One edge in the <i>entity-relation graph</i>: an entity-kind symbol and a typed link to
/// another, named one level removed.
/// </summary>
/// <param name="Target">
/// The name of the thing the entity is related to — empty when the relation names no one
/// (a bare <c>HasMany</c>). The name is as written; resolution to a declared entity is a
/// linkage pass's business, not this record's.
/// </param>
/// <param name="Kind">
/// The relation's shape — cardinality-first: <c>HasMany</c>, <c>BelongsTo</c>,
/// <c>HasOne</c>, <c>BelongsToMany</c>, or whatever the host's source actually declares.
/// Carried through verbatim, never translated.
/// </param>
public sealed record EntityRelation(string Target, string Kind)
{
    /// <summary>
    /// An empty Target still keeps the separating space, so a bare relation prints as "HasMany "
    /// with a trailing space. A named one prints as "BelongsTo User".
    /// </summary>
    public override string ToString() => $"{Kind} {Target}";
}
