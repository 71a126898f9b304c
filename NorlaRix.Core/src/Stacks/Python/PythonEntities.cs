using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Python;

/// <summary>
/// The entity-graph derivation every relational Python module shares. A type is an entity when
/// it sits on the relational spine — inherits a table-backed base, or carries a column-shaped
/// assignment — so the fact types, the DTOs, the mixins and the SQLAlchemy shell stay out.
/// Built from the shape parse alone: the walk already holds every TypeShape.
/// </summary>
internal static class PythonEntities
{
    public static void Extract(IReadOnlyList<TypeShape> types, EntitySpec spec,
        List<DataEntity> into, int cap)
    {
        // Test files never seed or join the entity set, even when they subclass a model.
        var candidates = types.Where(t => t.Kind is SymbolKind.Class or SymbolKind.Struct or SymbolKind.Record
                && !TestFiles.IsTest(t.FilePath)).ToList();
        var entities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in candidates)
            if (IsSeedEntity(c, spec)) entities.Add(c.Name);
        bool change = true;
        // Fixed point: each pass admits classes whose base is already an entity, so chains of any
        // depth close; it stops once a pass adds nothing.
        while (change)
        {
            change = false;
            foreach (var c in candidates)
                if (!entities.Contains(c.Name)
                    && c.BaseTypes.Any(b => entities.Contains(Simple(b))))
                    change |= entities.Add(c.Name);
        }
        foreach (var t in candidates)
        {
            // The cap counts rows already in the list, so a full list adds nothing.
            if (into.Count >= cap) return;
            if (!entities.Contains(t.Name)) continue;
            // The first class seen with a given name wins; later same-named classes are skipped.
            if (into.Any(e => e.Name == t.Name)) continue;
            // Empty field names are dropped and repeats collapse, keeping first-seen order.
            var props = t.Fields.Select(f => f.Name).Where(n => n.Length > 0).Distinct().ToList();
            into.Add(new DataEntity(t.Name, spec.Label, props, Relations(t, spec), t.FilePath));
        }
    }

    private static bool IsSeedEntity(TypeShape t, EntitySpec spec)
    {
        var bases = spec.Bases;
        // A written base alone seeds; no field check is needed.
        if (bases is not null
            && t.BaseTypes.Any(b => bases.Contains(Simple(b), StringComparer.Ordinal))) return true;
        var isFieldCall = spec.IsFieldCall;
        return isFieldCall is not null
            && t.Fields.Any(f => f.AssignedCall is { } call && isFieldCall(call));
    }

    private static List<EntityRelation> Relations(TypeShape t, EntitySpec spec)
    {
        var edges = new List<EntityRelation>();
        var relationKind = spec.RelationKind;
        if (relationKind is null) return edges;
        foreach (var f in t.Fields)
        {
            var call = f.AssignedCall;
            if (call is null) continue;
            var kind = relationKind(call);
            // The target is the first call argument; a relation call with no arguments yields no
            // edge.
            if (kind is null || f.CallArgs.Count == 0) continue;
            var target = Simple(f.CallArgs[0]);
            if (target.Length > 0) edges.Add(new EntityRelation(target, kind));
        }
        // Keeps one edge per target and kind, so two foreign keys to User give one User edge of
        // that kind.
        return edges.GroupBy(x => x.Target + "|" + x.Kind).Select(g => g.First()).ToList();
    }

    /// <summary>The dotted-call tail: "models.OneToOneField" → OneToOneField, a quoted
    /// reference's settings segment dropped ("&apos;users.User&apos;" → User), a subscript
    /// shed ("List[User]" → User).</summary>
    public static string Simple(string written)
    {
        // Example: " 'users.User' " trims to users.User, then the tail gives User.
        var s = written.Trim().Trim('\'', '"', ' ');
        int br = s.IndexOf('[');
        if (br >= 0) s = s[..br];
        int dot = s.LastIndexOf('.');
        return (dot < 0 ? s : s[(dot + 1)..]).Trim();
    }

    /// <summary>A contribution method's vocabulary: a field-call test seeds by assignment;
    /// a written base seeds alone; association spellings name their edge kind.</summary>
    public sealed class EntitySpec
    {
        public required string Label { get; init; }
        public IReadOnlyList<string>? Bases { get; init; }
        public Func<string, bool>? IsFieldCall { get; init; }
        public Func<string, string?>? RelationKind { get; init; }
    }
}
