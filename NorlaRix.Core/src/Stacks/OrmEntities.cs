using NorlaRix.Core.DataModel;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// Shared entity extraction for the entity-annotation ORMs: a type carrying an
/// entity marker, its persisted columns, and its relations. Each framework
/// supplies its own marker, column and relation sets.
/// </summary>
internal static class OrmEntities
{
    /// <summary>
    /// Appends one DataEntity per type carrying an entity marker and stops once `into` holds cap
    /// entries. A type whose name is already in `into`, possibly from an earlier call sharing the
    /// list, is skipped, so the first one wins.
    /// </summary>
    public static void Extract(
        IEnumerable<TypeShape> types,
        string source,
        IReadOnlySet<string> entityMarkers,
        IReadOnlySet<string> columnMarkers,
        IReadOnlyDictionary<string, string> relationKinds,
        List<DataEntity> into,
        int cap = 200)
    {
        foreach (var t in types)
        {
            if (into.Count >= cap) break;
            if (!t.Decorators.Any(d => entityMarkers.Contains(RouteText.SimpleName(d.Name)))) continue;
            if (into.Any(e => e.Name == t.Name)) continue;

            var fields = new List<string>();
            var relations = new List<EntityRelation>();
            foreach (var f in t.Fields)
            {
                // A field with a relation decorator is recorded only as a relation, never also as
                // a column, even if it also carries a column marker.
                var rel = f.Decorators.FirstOrDefault(d => relationKinds.ContainsKey(RouteText.SimpleName(d.Name)));
                if (rel is not null)
                {
                    var target = rel.ClassArgs.FirstOrDefault();
                    if (string.IsNullOrEmpty(target))
                    {
                        // No class argument: fall back to the element type of the field's own type.
                        var tr = TypeRef.Parse(f.RawType);
                        // "?" marks a relation whose target could not be read from either the
                        // decorator or the field type.
                        target = tr.HasElement ? tr.ElementName : "?";
                    }
                    relations.Add(new EntityRelation(target, relationKinds[RouteText.SimpleName(rel.Name)]));
                }
                else if (f.Decorators.Any(d => columnMarkers.Contains(RouteText.SimpleName(d.Name))))
                    fields.Add(f.Name);
            }

            into.Add(new DataEntity(
                t.Name, source,
                fields.Distinct().ToList(),
                // One edge per target|kind.
                relations.GroupBy(x => x.Target + "|" + x.Kind).Select(g => g.First()).ToList(),
                t.FilePath));
        }
    }
}
