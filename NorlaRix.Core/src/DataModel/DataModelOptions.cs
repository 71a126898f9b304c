namespace NorlaRix.Core.DataModel;

/// <summary>
/// How <see cref="DataModelBuilder"/> recognizes entities and identifier members.
/// Defaults cover the common cases across C#/TS/JS/Python/Java.
/// </summary>
public sealed record DataModelOptions
{
    /// <summary>Annotations that make a type an entity outright (bare names, e.g. <c>Entity</c>).</summary>
    public IReadOnlyCollection<string> EntityAnnotations { get; init; } = new[]
    {
        "Entity", "Table", "Document", "MappedSuperclass", "Model", "Schema"
    };

    /// <summary>Base types that make a type an entity (bare names, matched on the type-expression base name).</summary>
    public IReadOnlyCollection<string> EntityBaseTypes { get; init; } = new[]
    {
        "Model", "ActiveRecord", "Entity", "BaseEntity", "Base", "Document",
        "AggregateRoot", "TimestampedModel", "BaseModel"
    };

    /// <summary>Annotations marking an identifier member (bare names, e.g. <c>Key</c>).</summary>
    public IReadOnlyCollection<string> IdentifierAnnotations { get; init; } = new[]
    {
        "Id", "Key", "PrimaryKey", "ObjectId"
    };

    /// <summary>Member names treated as identifiers without any annotation (case-insensitive).</summary>
    public IReadOnlyCollection<string> IdentifierNames { get; init; } = new[]
    {
        "id", "uuid", "guid", "_id", "pk"
    };

    /// <summary>
    /// Type-name suffixes that are never entities even when annotated, so a tagging
    /// error cannot materialize <c>UserService</c> as an entity (case-insensitive).
    /// </summary>
    public IReadOnlyCollection<string> NonEntityNameSuffixes { get; init; } = new[]
    {
        "Service", "Controller", "Manager", "Factory", "Repository", "Provider",
        "Handler", "Middleware", "Helper", "Util", "Utils", "ViewModel", "Builder",
        "Visitor", "Listener", "Args", "EventArgs", "Exception", "Config", "Options",
        "Settings", "Test", "Tests", "Spec", "Mock", "Stub", "Module", "Component"
    };

    /// <summary>
    /// When true, any type with at least <see cref="StructuralMinFields"/> declared
    /// fields becomes an entity even without an explicit signal. Off by default: it is
    /// the one heuristic that can over-include (configs, request objects).
    /// </summary>
    public bool IncludeStructuralEntities { get; init; } = false;

    /// <summary>
    /// Minimum declared fields for <see cref="IncludeStructuralEntities"/>.
    /// </summary>
    public int StructuralMinFields { get; init; } = 2;

    /// <summary>
    /// Used by every builder created without options. A with-expression copies the record, but the
    /// default arrays stay shared by reference between copies. Suffixes match by plain EndsWith, so
    /// "Test" also excludes a name such as "Latest".
    /// </summary>
    public static readonly DataModelOptions Default = new();
}
