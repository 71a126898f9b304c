namespace NorlaRix.Core.DataModel;

/// <summary>
/// A conceptual (UML class-diagram) data model assembled from the graph's type symbols and their
/// inheritance edges: the <see cref="DataEntity"/> items, the <see cref="DataAssociation"/> relations
/// and the <see cref="DataInheritance"/> links between them. A consumer turns this into the final
/// diagram document.
/// </summary>
public sealed record ConceptualDataModel
{
    /// <summary>Domain classes and contracts.</summary>
    public IReadOnlyList<DataEntity> Entities { get; init; } = Array.Empty<DataEntity>();

    /// <summary>Reference relations between domain classes.</summary>
    public IReadOnlyList<DataAssociation> Associations { get; init; } = Array.Empty<DataAssociation>();

    /// <summary>Inheritance links between domain classes and contracts, carried as data.</summary>
    public IReadOnlyList<DataInheritance> Inheritances { get; init; } = Array.Empty<DataInheritance>();

    /// <summary>An empty model (e.g. a corpus with no classes).</summary>
    public static readonly ConceptualDataModel Empty = new();
}
