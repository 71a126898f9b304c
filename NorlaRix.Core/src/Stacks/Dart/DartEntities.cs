using System.Linq;
using NorlaRix.Core.DataModel;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Dart;

/// <summary>
/// Surfaces Dart/Flutter data entities from:
///  1. Drift database tables — classes extending <c>Table</c>; <c>@DataClassName("X")</c>
///     determines the row entity name.
///  2. Runtime annotations: <c>@collection</c> (Isar), <c>@HiveType</c> (Hive),
///     <c>@RealmModel</c> (Realm).
///  3. Generic <c>@entity</c> annotation (shared Dart ORM marker).
/// <para>
/// For each entity the name, fields, and relations are captured. A field whose type names
/// another surfaced entity becomes a relation (<c>many-to-one</c>, or <c>one-to-many</c> for
/// collections); all other fields go into <c>Fields</c>. Drift tables carry no fields.
/// Generated <c>.g.dart</c> / <c>.freezed.dart</c> files are skipped (their classes are
/// mirrors of source declarations).
/// </para>
/// </summary>
internal static class DartEntities
{
    private const string SharedEntityAnnotation = "entity";
    private const string DriftTableBase = "Table";
    private const string DriftNameAnnotation = "DataClassName";
    private const string SharedEntitySource = "Dart ORM";

    private static readonly Dictionary<string, string> EntityAnnotations = new(StringComparer.OrdinalIgnoreCase) {
        ["entity"]     = "Floor",
        ["collection"] = "Isar",
        ["hivetype"]   = "Hive",
        ["realmmodel"] = "Realm",
    };

    private static readonly HashSet<string> IgnoredFieldAnnotations = new(StringComparer.OrdinalIgnoreCase) {
        "ignore", "transient", "jsonkey"
    };

    public static void Extract(IReadOnlyList<TypeShape> types, List<DataEntity> into, int cap = 200)
    {
        // Holds every name that will be surfaced, built before any fields are read, so a field can
        // point to an entity declared later in the list. It uses the same test as the main loop,
        // so relations can name only entities that really get added.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var t in types)
            if (IsCandidate(t) && (SourceOf(t) is not null || IsDriftTable(t)))
                names.Add(DriftRowName(t) ?? t.Name);

        foreach (var t in types)
        {
            // The cap counts entries already in the list, so entities gathered earlier by a caller
            // take up room too. Hitting the cap skips every remaining type.
            if (into.Count >= cap || !IsCandidate(t)) continue;
            var via = SourceOf(t);
            // An annotation comes before Drift's base type: an annotated class that also extends
            // Table is reported under its annotation and keeps its fields.
            var driftTable = via is null && IsDriftTable(t);
            if (via is null && !driftTable) continue;

            var name = DriftRowName(t) ?? t.Name;
            // When two classes end up with one name, for example a Drift table whose
            // @DataClassName matches another class, the first in type order wins and the rest are
            // dropped.
            if (into.Any(e => e.Name == name)) continue;

            var fields = new List<string>();
            var relations = new List<EntityRelation>();
            if (!driftTable)
            {
                foreach (var f in t.Fields)
                {
                    // A field marked @ignore, @transient or @JsonKey is dropped completely. It
                    // counts as neither a field nor a relation.
                    if (f.Decorators.Any(d => IgnoredFieldAnnotations.Contains(RouteText.SimpleName(d.Name)))) continue;
                    var type = TypeRef.Parse(f.RawType);
                    var element = type.HasElement ? type.ElementName : null;
                    // A field becomes a relation only when its element type is a surfaced entity.
                    // For example, List<Order> with Order surfaced gives a one-to-many to Order; a
                    // plain Order field gives many-to-one.
                    if (element is not null && element.Length > 0 && names.Contains(element))
                        relations.Add(new EntityRelation(element, type.IsCollection ? "one-to-many" : "many-to-one"));
                    else
                        fields.Add(f.Name);
                }
            }
            // Relations are de-duplicated on target plus kind, so two Order fields give one
            // many-to-one. One Order field plus a List<Order> field still give two relations.
            into.Add(new DataEntity(name, driftTable ? "Drift" : via!,
                fields.Distinct(StringComparer.Ordinal).ToList(),
                relations.GroupBy(r => r.Target + "|" + r.Kind).Select(g => g.First()).ToList(),
                t.FilePath));
        }
    }

    /// <summary>A real Dart class or record, not a test fixture or generated part file.</summary>
    private static bool IsCandidate(TypeShape t) =>
        t.Kind is SymbolKind.Class or SymbolKind.Record && !TestFiles.IsTest(t.FilePath) && !IsGenerated(t.FilePath);

    /// <summary>Generated Dart artefacts (freezed, json_serializable, build_runner output) are
    /// mirrors of source declarations, not independent entities.</summary>
    private static bool IsGenerated(string path)
    {
        var name = Path.GetFileName(path);
        return name.EndsWith(".g.dart", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".freezed.dart", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The ORM convention this entity is marked with (e.g. "Isar", "Hive", "Realm",
    /// "Dart ORM"), or null if unmarked. The generic @entity marker is checked first; otherwise
    /// any annotation in the EntityAnnotations map counts.</summary>
    private static string? SourceOf(TypeShape t)
    {
        // Annotations and decorator names are searched in declaration order, and the first
        // recognised one decides the source.
        foreach (var raw in t.Annotations.Concat(t.Decorators.Select(d => d.Name)))
        {
            var bare = RouteText.SimpleName(raw);
            var paren = bare.IndexOf('(');
            // Drops the argument list, so HiveType(typeId: 0) is matched as HiveType. The test for
            // a position above zero leaves a string that starts with '(' unchanged.
            if (paren > 0) bare = bare[..paren];
            // The shared @entity marker is checked before the map, so it resolves to "Dart ORM"
            // even though the map also lists "entity".
            if (string.Equals(bare, SharedEntityAnnotation, StringComparison.OrdinalIgnoreCase))
                return SharedEntitySource;
            if (EntityAnnotations.TryGetValue(bare, out var source))
                return source;
        }
        return null;
    }

    /// <summary>Whether the type extends Drift's <c>Table</c> base.</summary>
    private static bool IsDriftTable(TypeShape t) =>
        t.BaseTypes.Any(b => string.Equals(RouteText.SimpleName(StripGenerics(b)), DriftTableBase, StringComparison.Ordinal));

    /// <summary>The argument of the first <c>@DataClassName("X")</c> decorator, which is the
    /// table's row entity name.</summary>
    private static string? DriftRowName(TypeShape t)
    {
        foreach (var d in t.Decorators)
        {
            if (!string.Equals(RouteText.SimpleName(d.Name), DriftNameAnnotation, StringComparison.Ordinal)) continue;
            // A @DataClassName with no argument or an empty one is skipped, and the search moves
            // on to the next decorator.
            if (d.Args.Count > 0 && d.Args[0].Length > 0) return d.Args[0];
        }
        return null;
    }

    /// <summary>Strip everything from the first <c>&lt;</c> of a written type so a parameterised
    /// base type simplifies to its base name.</summary>
    private static string StripGenerics(string written)
    {
        var gt = written.IndexOf('<');
        // Only a '<' after the first character is cut, so "Table<X>" gives "Table" while a string
        // that starts with '<' stays as it is.
        return gt <= 0 ? written : written[..gt];
    }
}
