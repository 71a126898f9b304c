using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.DataModel;

/// <summary>
/// Builds a <see cref="ConceptualDataModel"/> from a source graph using the heuristics
/// in <see cref="DataModelOptions"/>.
/// </summary>
/// <remarks>
/// <para>Three phases, run in order. Phase 1 classifies top-level types as entities:
/// explicit annotations win outright, then base-type matches, then identifier members,
/// then field count in the optional structural mode. Phase 2 lets entity-ness spread — each
/// entity's field types that point at known structured types, and types extending a
/// known entity, are admitted as entities, iterated to a fixpoint so chains of any depth
/// resolve. Phase 3 turns the surviving fields into properties, references to entities
/// into relationship contributions, and pairs reciprocal references into bidirectional
/// associations.</para>
/// </remarks>
public sealed class DataModelBuilder
{
    private readonly DataModelOptions _options;

    /// <summary>
    /// A null options argument falls back to the shared default set.
    /// </summary>
    public DataModelBuilder(DataModelOptions? options = null)
    {
        _options = options ?? DataModelOptions.Default;
    }

    public ConceptualDataModel Build(IReadOnlyList<TypeShape> types)
    {
        // Empty input returns the shared empty model without running any phase.
        if (types.Count == 0)
            return ConceptualDataModel.Empty;

        // Simple name -> shape. First declaration wins on (rare) collisions.
        var bySimpleName = new Dictionary<string, TypeShape>(StringComparer.Ordinal);
        // Later types sharing a simple name cannot be reached when base types and field references
        // are resolved by name.
        foreach (var type in types)
            bySimpleName.TryAdd(type.Name, type);

        // Phase 1 — seed entities from the classification signals.
        var origins = new Dictionary<string, EntityOrigin>(StringComparer.Ordinal);
        foreach (var type in types)
        {
            // Keyed by full name, so a repeated full name keeps its first classification.
            if (TryClassify(type, out var origin))
                origins.TryAdd(type.FullName, origin);
        }

        // Phase 2 — propagate through type references until nothing changes.
        bool grew = true;
        // Terminates because each pass either admits at least one new full name or leaves grew
        // false, and there are finitely many full names.
        while (grew)
        {
            grew = false;

            foreach (var type in types)
            {
                // Propagation applies the same kind and suffix gates as classification, so an
                // excluded name stays out even when it extends or is referenced by an entity.
                if (origins.ContainsKey(type.FullName) || !CanBeEntity(type))
                    continue;

                // Extending a known entity makes this type an entity.
                foreach (var baseRaw in type.BaseTypes)
                {
                    if (!bySimpleName.TryGetValue(TypeRef.SimpleName(baseRaw), out var baseType))
                        continue;
                    if (origins.ContainsKey(baseType.FullName))
                    {
                        // Inherited entity status is recorded as BaseType, the same origin as a
                        // direct base-type match.
                        origins[type.FullName] = EntityOrigin.BaseType;
                        grew = true;
                        break;
                    }
                }
            }

            // This pass already sees types admitted by the inheritance pass above in the same
            // iteration.
            foreach (var type in types)
            {
                if (!origins.ContainsKey(type.FullName))
                    continue;

                foreach (var field in type.Fields)
                {
                    string element = TypeRef.Parse(field.RawType).ElementName;
                    // A field whose type gives no element name cannot be looked up, so it admits
                    // nothing.
                    if (element.Length == 0)
                        continue;
                    if (!bySimpleName.TryGetValue(element, out var target))
                        continue;
                    if (origins.ContainsKey(target.FullName) || !CanBeEntity(target))
                        continue;

                    // A target admitted here has its own fields read later in this pass if it
                    // comes after this type, otherwise on the next iteration.
                    origins[target.FullName] = EntityOrigin.Referenced;
                    grew = true;
                }
            }
        }

        // Phase 3 — emit.
        var entities = new List<DataEntity>();
        var contributions = new List<RelContribution>();
        var inheritances = new List<DataInheritance>();

        foreach (var type in types)
        {
            // Non-entities are dropped; entities are emitted in input order.
            if (!origins.TryGetValue(type.FullName, out var origin))
                continue;

            var properties = new List<DataProperty>();
            string? identifierName = null;

            foreach (var field in type.Fields)
            {
                var parsed = TypeRef.Parse(field.RawType);

                // A field referencing a known entity is a relationship member,
                // never a property.
                string? targetId = parsed.HasElement
                    ? ResolveEntityId(parsed.ElementName, bySimpleName, origins)
                    : null;

                // A reference to a non-entity type falls through and is kept as an ordinary
                // property.
                if (targetId is not null)
                {
                    contributions.Add(new RelContribution(
                        SourceId: type.FullName,
                        TargetId: targetId,
                        Property: field.Name,
                        IsCollection: parsed.IsCollection,
                        IsNullable: parsed.IsNullable));
                    continue;
                }

                // Every matching field is flagged as an identifier, but only the first becomes
                // IdentifierName; an entity-typed field is never considered.
                bool isIdentifier = IsIdentifierField(field, type.Name);
                if (isIdentifier && identifierName is null)
                    identifierName = field.Name;

                properties.Add(new DataProperty
                {
                    Name = field.Name,
                    Type = field.RawType,
                    IsIdentifier = isIdentifier,
                    IsNullable = parsed.IsNullable,
                });
            }

            entities.Add(new DataEntity
            {
                Id = type.FullName,
                Name = type.Name,
                FilePath = type.FilePath,
                Line = type.Line,
                Origin = origin,
                Properties = properties,
                IdentifierName = identifierName,
            });

            foreach (var baseRaw in type.BaseTypes)
            {
                string? parentId = ResolveEntityId(TypeRef.SimpleName(baseRaw), bySimpleName, origins);
                // Skips a base that resolves back to the type itself, which happens when the base
                // shares this type's simple name and this type was declared first.
                if (parentId is null || parentId == type.FullName)
                    continue;
                inheritances.Add(new DataInheritance { ChildId = type.FullName, ParentId = parentId });
            }
        }

        // The simple-name map is passed only so association names can carry the owner's name.
        var associations = BuildAssociations(contributions, bySimpleName);

        return new ConceptualDataModel
        {
            Entities = entities,
            Associations = associations,
            Inheritances = Dedupe(inheritances),
        };
    }

    // ------------------------------------------------------------ classification

    private bool TryClassify(TypeShape t, out EntityOrigin origin)
    {
        // The out value must be set on every path; it means nothing when false is returned.
        origin = EntityOrigin.Annotation;
        // The suffix gate runs first, so an excluded name is rejected even with an entity
        // annotation.
        if (!IsClassLike(t.Kind) || IsExcludedName(t.Name))
            return false;

        // Signals are tried in priority order and the first match sets the origin.
        if (t.Annotations.Any(a => Matches(a, _options.EntityAnnotations)))
        {
            origin = EntityOrigin.Annotation;
            return true;
        }

        if (t.BaseTypes.Any(b => Matches(TypeRef.SimpleName(b), _options.EntityBaseTypes)))
        {
            origin = EntityOrigin.BaseType;
            return true;
        }

        if (t.Fields.Any(f => IsIdentifierField(f, t.Name)))
        {
            origin = EntityOrigin.Identifier;
            return true;
        }

        // Reached only without any explicit signal; with StructuralMinFields at 2, a class with
        // two declared fields qualifies.
        if (_options.IncludeStructuralEntities && t.Fields.Count >= _options.StructuralMinFields)
        {
            origin = EntityOrigin.Structural;
            return true;
        }

        return false;
    }

    private bool CanBeEntity(TypeShape t) => IsClassLike(t.Kind) && !IsExcludedName(t.Name);

    private bool IsExcludedName(string name)
        => _options.NonEntityNameSuffixes.Any(s =>
            name.EndsWith(s, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any kind other than class, struct or record is never an entity.
    /// </summary>
    private static bool IsClassLike(SymbolKind kind) => kind is SymbolKind.Class or SymbolKind.Struct or SymbolKind.Record;

    private bool IsIdentifierField(FieldShape field, string entityName)
    {
        if (field.Annotations.Any(a => Matches(a, _options.IdentifierAnnotations)))
            return true;
        if (_options.IdentifierNames.Any(n => field.Name.Equals(n, StringComparison.OrdinalIgnoreCase)))
            return true;
        // Convention names: for entity Order, OrderId or order_id in any casing.
        return field.Name.Equals(entityName + "Id", StringComparison.OrdinalIgnoreCase)
            || field.Name.Equals(entityName + "_id", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Case-insensitive annotation match that ignores leading <c>@</c>, <c>#</c> or
    /// <c>[</c> and a trailing <c>]</c>.
    /// </summary>
    private static bool Matches(string candidate, IReadOnlyCollection<string> set)
    {
        // For example "@Entity" and "[Table]" both reduce to the bare name; repeated leading marks
        // are all removed.
        string bare = candidate.TrimStart('@', '#', '[').TrimEnd(']');
        return set.Any(s => bare.Equals(s, StringComparison.OrdinalIgnoreCase));
    }

    // ----------------------------------------------------------- associations

    /// <summary>
    /// Pairs reciprocal one-directional references into bidirectional associations:
    /// A→B plus B→A between the same two entities becomes one association with a
    /// cardinality at each end.
    /// </summary>
    private static IReadOnlyList<DataAssociation> BuildAssociations(
        List<RelContribution> contributions,
        IReadOnlyDictionary<string, TypeShape> byName)
    {
        var associations = new List<DataAssociation>();
        // Indices already emitted, so each contribution ends up in exactly one association.
        var consumed = new HashSet<int>();

        for (int i = 0; i < contributions.Count; i++)
        {
            if (consumed.Contains(i))
                continue;
            var a = contributions[i];

            int reciprocal = -1;
            int matches = 0;
            for (int j = 0; j < contributions.Count; j++)
            {
                if (j == i || consumed.Contains(j))
                    continue;
                var b = contributions[j];
                // Only unconsumed candidates count, so a reverse reference already emitted on its
                // own is not paired again.
                if (b.SourceId == a.TargetId && b.TargetId == a.SourceId)
                {
                    matches++;
                    reciprocal = j;
                }
            }

            // Same-entity repeats (A→A) never pair, and an ambiguous mutual reference
            // (A→B twice) stays two one-directional associations.
            int forwardCount = contributions.Count(c => c.SourceId == a.SourceId && c.TargetId == a.TargetId);

            if (matches == 1 && forwardCount == 1 && a.SourceId != a.TargetId)
            {
                var b = contributions[reciprocal];
                consumed.Add(i);
                consumed.Add(reciprocal);
                associations.Add(new DataAssociation
                {
                    Id = $"{a.SourceId}->{a.TargetId}",
                    Name = AssociationName(a, byName),
                    SourceEntityId = a.SourceId,
                    TargetEntityId = a.TargetId,
                    SourceCardinality = EndFromField(a.IsCollection, a.IsNullable),
                    TargetCardinality = EndFromField(b.IsCollection, b.IsNullable),
                    SourceProperty = a.Property,
                    TargetProperty = b.Property,
                });
                continue;
            }

            consumed.Add(i);
            associations.Add(new DataAssociation
            {
                Id = $"{a.SourceId}->{a.TargetId}:{a.Property}",
                Name = AssociationName(a, byName),
                SourceEntityId = a.SourceId,
                TargetEntityId = a.TargetId,
                SourceCardinality = EndFromField(a.IsCollection, a.IsNullable),
                // No evidence from the target side, so the default is the
                // minimal-multiplicity assumption.
                TargetCardinality = OppositeDefault(a.IsCollection),
                SourceProperty = a.Property,
                TargetProperty = null,
            });
        }

        return associations;
    }

    /// <summary>
    /// Collection wins over nullability: a nullable list is ZeroMany, not ZeroOne.
    /// </summary>
    private static Cardinality EndFromField(bool isCollection, bool isNullable)
    {
        if (isCollection)
            return Cardinality.ZeroMany;
        return isNullable ? Cardinality.ZeroOne : Cardinality.One;
    }

    /// <summary>
    /// When only one direction of a reference is known, the other end's multiplicity is
    /// the weakest sensible claim: a collection back-reference (ORM foreign key) means
    /// one, anything else means many (a reference does not claim exclusivity).
    /// </summary>
    private static Cardinality OppositeDefault(bool knownIsCollection)
        => knownIsCollection ? Cardinality.One : Cardinality.ZeroMany;

    private static string AssociationName(RelContribution a, IReadOnlyDictionary<string, TypeShape> byName)
    {
        // Prefix with the owning entity's simple name when it is known.
        var source = byName.Values.FirstOrDefault(t => t.FullName == a.SourceId);
        // A source whose simple name was taken by an earlier declaration is absent from the map,
        // so the name falls back to the bare property.
        return source is not null ? $"{source.Name}.{a.Property}" : a.Property;
    }

    private static IReadOnlyList<DataInheritance> Dedupe(List<DataInheritance> items)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<DataInheritance>();
        foreach (var item in items)
        {
            // Key is child and parent ids joined by "->"; the first occurrence is kept, preserving
            // order.
            if (seen.Add(item.ChildId + "->" + item.ParentId))
                result.Add(item);
        }
        return result;
    }

    private static string? ResolveEntityId(string elementSimpleName, Dictionary<string, TypeShape> bySimpleName, Dictionary<string, EntityOrigin> origins)
    {
        if (!bySimpleName.TryGetValue(elementSimpleName, out var target))
            return null;
        // A type known by name but not an entity also yields null.
        return origins.ContainsKey(target.FullName) ? target.FullName : null;
    }

    // ----------------------------------------------------------------- internals

    private readonly record struct RelContribution(
        string SourceId,
        string TargetId,
        string Property,
        bool IsCollection,
        bool IsNullable);
}
