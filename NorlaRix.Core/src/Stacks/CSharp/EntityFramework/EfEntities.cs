/*
 * Builds EF Core DataEntity records from parsed type shapes in two passes. It first maps declared
 * classes and records by simple name. CollectEntityNames then gathers candidate entity names from
 * DbSet fields on context subclasses, from entity attributes and from repository-style generic
 * fields. Extract keeps only candidates that are declared, outside test files and not already in
 * the output list, and splits each one's fields into plain columns and relations to other
 * candidates. The output stops growing once the list reaches the cap.
 */
using NorlaRix.Core.DataModel;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;
using NorlaRix.Core.Stacks.CSharp;

namespace NorlaRix.Core.Stacks.CSharp.EntityFramework;

/// <summary>Derives the data model from the typed AST. It covers every <c>DbSet</c>-declared entity, classes with
/// entity attributes such as <c>[Table]</c>, and entities named by repository-typed fields. Plain columns and typed
/// navigations are split out.</summary>
internal static class EfEntities
{
    private const string DbSetType = "DbSet";

    /// <summary>
    /// The into list may already hold entries, which count toward cap and block re-adding an entity
    /// of the same name; with cap 200 and 199 existing entries, one more entity is added and the
    /// next turn returns.
    /// </summary>
    public static void Extract(IReadOnlyList<TypeShape> types, List<DataEntity> into, int cap = 200)
    {
        Dictionary<string, TypeShape> declared = new(StringComparer.Ordinal);

        foreach (TypeShape t in types)
        {
            // The first class or record seen for a simple name wins, so same-named types in
            // different namespaces resolve to whichever comes first in types.
            if (t.Kind is SymbolKind.Class or SymbolKind.Record && !declared.ContainsKey(t.Name))
            {
                declared[t.Name] = t;
            }
        }

        HashSet<string> names = CollectEntityNames(types, declared);

        if (names.Count == 0)
        {
            return;
        }

        foreach (string name in names)
        {
            if (into.Count >= cap)
            {
                return;
            }

            // DbSet arguments are collected without a declaration check, so the names of types
            // absent from this pass are dropped here.
            if (!declared.TryGetValue(name, out TypeShape? type))
            {
                continue;
            }

            if (TestFiles.IsTest(type.FilePath) || into.Any(e => e.Name == name))
            {
                continue;
            }

            List<string> columns = [];
            List<EntityRelation> relations = [];

            foreach (FieldShape field in type.Fields)
            {
                // Fields marked [NotMapped] or [JsonIgnore] become neither columns nor relations.
                if (field.Decorators.Any(d => IgnoredAttributes.Contains(RouteText.SimpleName(d.Name))))
                {
                    continue;
                }

                TypeRef raw = TypeRef.Parse(field.RawType);
                string? element = raw.HasElement ? raw.ElementName : null;

                // A field is a relation only when its element type is itself a candidate: a
                // collection of Order gives (Order, one-to-many) and a single Order gives (Order,
                // many-to-one). Any other field, scalars included, is kept as a column under its
                // field name.
                if (element is [_, ..] && names.Contains(element))
                {
                    relations.Add(new EntityRelation(element, raw.IsCollection ? "one-to-many" : "many-to-one"));
                }
                else
                {
                    columns.Add(field.Name);
                }
            }

            // Relations are deduplicated on target plus kind, keeping the first, so two
            // List<Order> fields yield one one-to-many entry.
            into.Add(new DataEntity(
                name, "EF Core",
                columns.Distinct(StringComparer.Ordinal).ToList(),
                relations.GroupBy(r => r.Target + "|" + r.Kind).Select(g => g.First()).ToList(),
                type.FilePath));
        }
    }

    private static HashSet<string> CollectEntityNames(IReadOnlyList<TypeShape> types, IReadOnlyDictionary<string, TypeShape> declared)
    {
        HashSet<string> names = new(StringComparer.Ordinal);

        foreach (TypeShape type in types)
        {
            if (TestFiles.IsTest(type.FilePath))
            {
                continue;
            }

            // Only the listed base types are examined; generics are stripped first so
            // IdentityDbContext<AppUser> matches IdentityDbContext.
            if (type.BaseTypes.Any(b => ContextBases.Contains(RouteText.SimpleName(StripGenerics(b)))))
            {
                foreach (FieldShape field in type.Fields)
                {
                    string? argument = DbSetArgument(field.RawType);

                    if (argument is [_, ..])
                    {
                        names.Add(argument);
                    }
                }
            }

            if (type.Kind is SymbolKind.Class or SymbolKind.Record
                && type.Decorators.Any(d => EntityAttributes.Contains(RouteText.SimpleName(d.Name))))
            {
                names.Add(type.Name);
            }

            // Runs for every non-test type, not just contexts, so a service holding an
            // IRepository<Order, int> field makes Order a candidate.
            foreach (FieldShape field in type.Fields)
            {
                string? fromGeneric = EntityGenericArgument(field.RawType, declared);

                if (fromGeneric is [_, ..])
                {
                    names.Add(fromGeneric);
                }
            }
        }

        return names;
    }

    /// <summary>The entity a field of shape <c>Repository&lt;Entity, Id&gt;</c> names: the first generic argument of a
    /// known set or repository type. Only accepted when the argument is a declared class or record.</summary>
    private static string? EntityGenericArgument(string rawType, IReadOnlyDictionary<string, TypeShape> declared)
    {
        if (string.IsNullOrWhiteSpace(rawType))
        {
            return null;
        }

        int open = rawType.IndexOf('<');

        // open <= 0 rejects strings with no '<' or a leading one; requiring a trailing '>' means a
        // suffix such as DbSet<Order>? yields null.
        if (open <= 0 || !rawType.EndsWith(">", StringComparison.Ordinal)
            || !EntityGenerics.Contains(RouteText.SimpleName(rawType[..open].Trim())))
        {
            return null;
        }

        // Example: "IRepository<Order, int>" has '<' at index 11, head "IRepository", inner text
        // "Order, int", first argument "Order".
        string argument = RouteText.SimpleName(rawType[(open + 1)..^1].Split(',')[0].Trim());

        return argument.Length > 0 && declared.ContainsKey(argument) ? argument : null;
    }

    /// <summary>The entity a <c>DbSet&lt;Entity&gt;</c> field names, with the namespace path stripped. Matching is
    /// exact on the simple name, so a type that merely ends in "DbSet" is not mistaken for the real thing.</summary>
    private static string? DbSetArgument(string rawType)
    {
        if (string.IsNullOrWhiteSpace(rawType))
        {
            return null;
        }

        int open = rawType.IndexOf('<');

        if (open <= 0 || !rawType.EndsWith(">", StringComparison.Ordinal)
            || !string.Equals(RouteText.SimpleName(rawType[..open].Trim()), DbSetType, StringComparison.Ordinal))
        {
            return null;
        }

        string argument = rawType[(open + 1)..^1].Trim();

        // A comma means more than one argument, so such input yields null rather than a guessed
        // entity.
        return argument.Length == 0 || argument.Contains(',') ? null : RouteText.SimpleName(argument);
    }

    private static string StripGenerics(string written)
    {
        int i = written.IndexOf('<');

        return i > 0 ? written[..i] : written;
    }

    private static readonly HashSet<string> ContextBases = new(StringComparer.Ordinal) { "DbContext", "IdentityDbContext" };

    private static readonly HashSet<string> EntityAttributes = new(StringComparer.Ordinal) { "Table", "Keyless", "Owned", "EntityTypeConfiguration" };

    private static readonly HashSet<string> IgnoredAttributes = new(StringComparer.Ordinal) { "NotMapped", "JsonIgnore" };

    private static readonly HashSet<string> EntityGenerics = new(StringComparer.Ordinal)
    {
        "DbSet", "DbQuery",
        "IRepository", "IRepositoryWithTypedId", "Repository", "RepositoryWithTypedId"
    };
}
