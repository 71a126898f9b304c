using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Scala.Orm;

/// <summary>
/// Quill — a query-builder, not a static schema: entities come from <c>querySchema[X](_.col, …)</c>
/// calls. Seams: the <c>*Context</c> types carry the DB connection. Entities are assembled from
/// the call sites in order, one per type argument.
/// </summary>
internal sealed class QuillModule : IScalaModule
{
    /// <summary>
    /// Entities stop being added once this many are held.
    /// </summary>
    private const int Cap = 200;
    private const string SchemaCall = "querySchema";
    private const string FieldRef = "_.";

    private static readonly DepSignal[] Signals =
    [
        new("quill-jdbc", ProjectSurface.Database, "Quill"),
        new("quill-sql", ProjectSurface.Database, "Quill"),
        new("quill-core", ProjectSurface.Database, "Quill"),
        new("quill-cassandra", ProjectSurface.Database, "Cassandra"),
        new("quill-doobie", ProjectSurface.Database, "Quill"),
    ];

    public InfraSeams Seams { get; } = new()
    {
        DbTypes = ["SqlContext", "JdbcContext", "PostgresJdbcContext", "MysqlJdbcContext", "Quill"],
    };

    public bool Matches(ScalaContext ctx)
        => ctx.Manifest.Contains("quill", StringComparison.OrdinalIgnoreCase);

    public void Contribute(ScalaContext ctx, ScalaModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals);
        if (!ctx.Deep) return;

        // Field names resolve from declared fields when the model type is in the project;
        // otherwise the `_.` projection arguments are the fallback (ordinal-deduplicated).
        var shapeByName = new Dictionary<string, TypeShape>(StringComparer.Ordinal);
        // TryAdd keeps the first type of a given name; later duplicates are ignored.
        foreach (var t in ctx.Types) shapeByName.TryAdd(t.Name, t);

        var emitted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var call in ctx.CallSites)
        {
            if (r.Entities.Count >= Cap) break;
            // emitted.Add runs last, so only qualifying calls claim a type; a second querySchema
            // for the same type is skipped.
            if (call.Method != SchemaCall || call.TypeArgs.Count == 0 || TestFiles.IsTest(call.FilePath)
                || !emitted.Add(call.TypeArgs[0])) continue;
            var name = call.TypeArgs[0];

            List<string> fields;
            // Declared fields win over the projection; a type with no fields falls back to the
            // `_.` arguments.
            if (shapeByName.TryGetValue(name, out var ty) && ty.Fields.Count > 0)
                fields = ty.Fields.Select(f => f.Name).ToList();
            else
                fields = call.ArgSegments
                    .Where(s => !s.IsLiteral && s.Text.StartsWith(FieldRef, StringComparison.Ordinal))
                    .Select(s => s.Text[FieldRef.Length..])
                    .Distinct(StringComparer.Ordinal).ToList();
            // With neither source, the entity is still added with an empty field list.
            r.Entities.Add(new DataEntity(name, "Quill", fields, [], call.FilePath));
        }
    }
}
