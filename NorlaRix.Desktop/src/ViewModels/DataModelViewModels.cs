/*
 * Builds display rows for detected data-model entities. Each entity row copies its fields, formats
 * its location through Display.RelativePath, wraps each property in a property row, and keeps only
 * the associations that start from this entity. Each kept association becomes a single line of
 * text.
 */
using System.Linq;
using Avalonia.Media;
using NorlaRix.Core.DataModel;

namespace NorlaRix.Desktop.ViewModels;

/// <summary>One detected entity, with its properties and its outgoing relations laid out for display.</summary>
public sealed class DataEntityRowViewModel
{
    public DataEntityRowViewModel(DataEntity entity, System.Collections.Generic.IReadOnlyList<DataAssociation> associations, string repoRoot)
    {
        Name = entity.Name;
        OriginText = entity.Origin.ToString();
        // A "#" prefix is added only when an identifier exists; HasIdentifier tests the same null,
        // so the two never disagree.
        IdentifierText = entity.IdentifierName is { } id ? "#" + id : string.Empty;
        HasIdentifier = entity.IdentifierName is not null;
        Location = $"{Display.RelativePath(entity.FilePath, repoRoot)}:{entity.Line}";

        Properties = entity.Properties.Select(p => new EntityPropertyRow(p)).ToList();
        // Every entity receives the full association list and filters it by its own Id. An
        // association whose source matches no entity never produces a row.
        Relations = associations.Where(a => a.SourceEntityId == entity.Id).Select(a => new EntityRelationRow(a)).ToList();
    }

    public string Name { get; }
    public string OriginText { get; }
    public string IdentifierText { get; }
    public bool HasIdentifier { get; }
    public string Location { get; }

    public System.Collections.Generic.IReadOnlyList<EntityPropertyRow> Properties { get; }
    public System.Collections.Generic.IReadOnlyList<EntityRelationRow> Relations { get; }
    public bool HasRelations => Relations.Count > 0;
}

/// <summary>One property of an entity, with its type and nullability flags.</summary>
public sealed class EntityPropertyRow
{
    public EntityPropertyRow(DataProperty property)
    {
        Name = property.Name;
        // A null type shows as blank rather than failing the binding.
        TypeText = property.Type ?? string.Empty;
        IsIdentifier = property.IsIdentifier;
        IsNullable = property.IsNullable;
    }

    public string Name { get; }
    public string TypeText { get; }
    public bool IsIdentifier { get; }
    public bool IsNullable { get; }
}

/// <summary>One outgoing association, as the Merise pair and the short name of the target entity.</summary>
public sealed class EntityRelationRow
{
    public EntityRelationRow(DataAssociation association)
    {
        var target = Short(association.TargetEntityId);
        var link = association.SourceProperty is { } via ? $" ({via})" : string.Empty;
        // For example, target "Shop.Order" with SourceProperty "OrderId" gives "(src) → (tgt)
        // Order (OrderId)"; without a source property the parenthesised suffix is dropped.
        Text = $"({association.SourceCardinality.ToMerise()}) → ({association.TargetCardinality.ToMerise()}) {target}{link}";
    }

    public string Text { get; }

    private static string Short(string fullName)
    {
        // "Shop.Domain.Order" yields "Order"; a name with no dot is returned whole, and a trailing
        // dot yields an empty string.
        var dot = fullName.LastIndexOf('.');
        return dot < 0 ? fullName : fullName[(dot + 1)..];
    }
}
