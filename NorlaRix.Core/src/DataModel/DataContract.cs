/*
 * Immutable records describing a data model: entities with their properties, associations between
 * entities, and parent-child inheritance links. Associations and inheritance refer to entities
 * only by id strings, so resolving them needs a lookup on DataEntity.Id. Extension methods format
 * a cardinality in Merise "min,max" notation and test whether its upper bound is many.
 */
using System;
using System.Collections.Generic;

namespace NorlaRix.Core.DataModel;

public sealed record DataEntity
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string FilePath { get; init; }
    public int Line { get; init; }
    public EntityOrigin Origin { get; init; } = EntityOrigin.Annotation;
    /// <summary>
    /// Defaults to an empty array, so an entity created without properties has an empty list rather
    /// than null.
    /// </summary>
    public IReadOnlyList<DataProperty> Properties { get; init; } = Array.Empty<DataProperty>();
    public string? IdentifierName { get; init; }
}

public sealed record DataProperty
{
    public required string Name { get; init; }
    public string? Type { get; init; }
    public bool IsIdentifier { get; init; }
    public bool IsNullable { get; init; }
}

public sealed record DataAssociation
{
    public required string Id { get; init; }
    public string? Name { get; init; }
    public required string SourceEntityId { get; init; }
    public required string TargetEntityId { get; init; }
    public Cardinality SourceCardinality { get; init; }
    public Cardinality TargetCardinality { get; init; }
    public string? SourceProperty { get; init; }
    public string? TargetProperty { get; init; }
    /// <summary>
    /// Depends only on TargetProperty being set; SourceProperty is not checked.
    /// </summary>
    public bool IsBidirectional => TargetProperty is not null;
    /// <summary>
    /// String equality is ordinal, so ids that differ only in case count as different entities.
    /// </summary>
    public bool IsSelfReference => SourceEntityId == TargetEntityId;
}

public sealed record DataInheritance
{
    public required string ChildId { get; init; }
    public required string ParentId { get; init; }
}

public static class CardinalityExtensions
{
    /// <summary>
    /// Example: OneMany gives "1,n". Any value other than the four listed, including an undefined
    /// cast value, gives "?".
    /// </summary>
    public static string ToMerise(this Cardinality c) => c switch
    {
        Cardinality.ZeroOne => "0,1",
        Cardinality.One => "1,1",
        Cardinality.ZeroMany => "0,n",
        Cardinality.OneMany => "1,n",
        _ => "?"
    };

    /// <summary>
    /// Checks only the upper bound: ZeroMany and OneMany are true, ZeroOne and One are false.
    /// </summary>
    public static bool IsMany(this Cardinality c) =>
        c == Cardinality.ZeroMany || c == Cardinality.OneMany;
}
