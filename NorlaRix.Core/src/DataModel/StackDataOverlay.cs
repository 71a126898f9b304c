using NorlaRix.Core.Common;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.DataModel;

/// <summary>
/// Overlays a non-C# stack's static data surface (from <see cref="StackScanner"/>) onto the C#
/// conceptual data model, so EF classes, in-query anonymous shapes, and SQL/migration surface the
/// same way. Deterministic and additive: never overwrites C# entities (it merges missing
/// properties and adds missing relations). Entities with no C# source are introduced with a
/// synthetic Id (file#name, an Origin=Annotation marker).
/// </summary>
public static class StackDataOverlay {
    public static ConceptualDataModel Apply(ConceptualDataModel model, StackReport stack) {
        // A null stack or one with no entities returns the very same model instance rather than a
        // copy.
        if (stack is null || stack.Entities.Count == 0) {
            return model;
        }

        List<DataEntity> entities = [.. model.Entities];
        Dictionary<string, int> byName = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < entities.Count; i++) {
            // TryAdd keeps the first entity for a name, so when C# entities collide
            // case-insensitively, later matches resolve to the earliest one.
            byName.TryAdd(entities[i].Name, i);
        }
        PathIndex<int> byFile = new();
        for (int i = 0; i < entities.Count; i++) {
            byFile.Add(entities[i].FilePath, i);
        }

        foreach (Stacks.DataEntity fact in stack.Entities) {
            // A name match wins over a file match; a fact whose name is unknown is merged into
            // whatever C# entity lives in its source file.
            int index = byName.TryGetValue(fact.Name, out int named)
                ? named
                : fact.SourceFile is { Length: > 0 } file && byFile.TryGet(file, out int containing)
                    ? containing
                    : -1;
            if (index < 0) {
                DataEntity introduced = new()
                {
                    Id = (fact.SourceFile is { Length: > 0 } f ? f + "#" : string.Empty) + fact.Name,
                    Name = fact.Name,
                    FilePath = fact.SourceFile ?? string.Empty,
                    Origin = EntityOrigin.Annotation,
                    Properties = Props(fact)
                };
                // Registering the introduced entity by name lets a later fact with the same name
                // merge into it, and lets relations target it.
                byName.TryAdd(introduced.Name, entities.Count);
                entities.Add(introduced);
            } else {
                DataEntity existing = entities[index];
                HashSet<string> have = existing.Properties.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Existing C# properties keep their order and values; only fact fields whose names
                // are absent, compared case-insensitively, are appended.
                List<DataProperty> merged = [.. existing.Properties, .. Props(fact).Where(p => !have.Contains(p.Name))];
                entities[index] = existing with { Properties = merged };
                byName.TryAdd(fact.Name, index);
            }
        }

        // Relations: resolve each data entity's outgoing edges onto the (now fully present) model.
        List<DataAssociation> associations = [.. model.Associations];
        // Edge keys ignore direction-insensitive kind: one association per ordered source/target
        // pair, so a second relation of another kind between the same two entities is dropped.
        HashSet<string> existingEdges = associations.Select(a => Key(a.SourceEntityId, a.TargetEntityId)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (Stacks.DataEntity fact in stack.Entities) {
            // Every fact resolves here, since the first pass either matched or registered its
            // name; the check only guards the lookup.
            if (!byName.TryGetValue(fact.Name, out int from)) {
                continue;
            }
            foreach (EntityRelation edge in fact.Relations) {
                // Targets not present in the merged model are skipped rather than introduced.
                if (!byName.TryGetValue(edge.Target, out int to)) {
                    continue;
                }
                DataEntity source = entities[from];
                DataEntity target = entities[to];
                if (!existingEdges.Add(Key(source.Id, target.Id))) {
                    continue;
                }
                (Cardinality sourceEnd, Cardinality targetEnd) = Ends(edge.Kind);
                associations.Add(new DataAssociation
                {
                    Id = source.Id + "->" + target.Id,
                    Name = edge.Kind,
                    SourceEntityId = source.Id,
                    TargetEntityId = target.Id,
                    SourceCardinality = sourceEnd,
                    TargetCardinality = targetEnd
                });
            }
        }
        return model with { Entities = entities, Associations = associations };
    }

    /// <summary>
    /// End cardinalities for a declared relation kind. Unknown kinds keep the one-to-many
    /// fan-out shape.
    /// </summary>
    private static (Cardinality, Cardinality) Ends(string kind) => kind switch {
        "one-to-many" => (Cardinality.ZeroMany, Cardinality.One),
        "many-to-one" => (Cardinality.One, Cardinality.ZeroMany),
        "one-to-one" => (Cardinality.One, Cardinality.ZeroOne),
        "many-to-many" => (Cardinality.ZeroMany, Cardinality.ZeroMany),
        _ => (Cardinality.One, Cardinality.ZeroMany)
    };

    /// <summary>
    /// A field counts as an identifier when it is "id" or the entity name plus "Id", e.g. "OrderId"
    /// on Order.
    /// </summary>
    private static List<DataProperty> Props(Stacks.DataEntity fact) =>
        fact.Fields.Select(f => new DataProperty
        {
            Name = f,
            IsIdentifier = f.Equals("id", StringComparison.OrdinalIgnoreCase)
                || f.Equals(fact.Name + "Id", StringComparison.OrdinalIgnoreCase)
        }).ToList();

    /// <summary>
    /// Ids containing "|" could make two different pairs produce the same key.
    /// </summary>
    private static string Key(string a, string b) => a + "|" + b;
}
