using NorlaRix.Core.Models;

namespace NorlaRix.Core.DataModel;

/// <summary>
/// Multiplicity of a relationship between entities.
/// </summary>
public enum Cardinality
{
    /// <summary>Nullable reference; collection initialised inline.</summary>
    ZeroOne,
    /// <summary>Non-nullable reference.</summary>
    One,
    /// <summary>One-to-many; unloaded collections default to empty.</summary>
    ZeroMany,
    /// <summary>One-to-many; collection starts as null.</summary>
    OneMany,
}

/// <summary>
/// Ordered from the most explicit signal to the weakest structural one.
/// </summary>
public enum EntityOrigin
{
    /// <summary>From a [Table] attribute, a Table constant, or a CREATE TABLE.</summary>
    Annotation,
    /// <summary>Entity derives from a shared persistent root.</summary>
    BaseType,
    /// <summary>A property is named Id, or ends in Id.</summary>
    Identifier,
    /// <summary>Something else in the schema points at it.</summary>
    Referenced,
    /// <summary>A collection is nested in another entity.</summary>
    Structural,
}
