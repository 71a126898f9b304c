using System.Text.RegularExpressions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Scala.Orm;

// A1 — Slick: a `class UserTable(tag: Tag) extends
// Table[User](tag, "users")` declaration is a mapping to the `users` table — the
// entity, the row type `User`, the table name, and its `foreignKey(name, col,
// TargetTable)(...)` references. Behind the DB surface.
internal sealed class SlickModule : IScalaModule
{
    /// <summary>
    /// Matched against the build manifest; a null display name adds the Database surface without
    /// naming a library, so the pool and helper artefacts carry no identity of their own.
    /// </summary>
    private static readonly DepSignal[] Signals =
    [
        new("slick", ProjectSurface.Database, "Slick"),
        new("slick-hikaricp", ProjectSurface.Database, null),
        new("slick-pg", ProjectSurface.Database, "Postgres"),
        new("play-slick", ProjectSurface.Database, "Slick"),
    ];

    public InfraSeams Seams { get; } = new()
    {
        DbBases = ["Table", "TableQuery", "HasDatabaseConfig", "HasDatabaseConfigProvider"],
        DbTypes = ["DatabaseConfigProvider", "TableQuery", "JdbcProfile", "DatabaseConfig"],
    };

    // The row type parameterising the first `Table[...]` base, e.g.
    // `class UserTable(tag: Tag) extends Table[User](tag, "users")` — group 1 the
    // table class, group 2 `User`.
    private static readonly Regex TableRowType =
        new(@"\bclass\s+(\w+)\b[^\r\n]*?\bTable\s*\[\s*([\w.]+)",
            RegexOptions.Compiled);

    /// <summary>
    /// Upper bound on entities from this module; the loop stops once the shared entity list reaches
    /// it, counting entities other modules already added.
    /// </summary>
    private const int Cap = 200;
    private const string ColumnCall = "column";
    private const string ForeignKeyCall = "foreignKey";

    // Type arguments that are scalars rather than a row class: `Table[Int]`,
    // `Table[(Int, String)]` have no declared row type to recover.
    private static readonly HashSet<string> ScalarRows =
        new(["Int", "Long", "Short", "Byte", "Char", "String", "Double", "Float",
             "Boolean", "Unit", "BigDecimal", "BigInt", "Option", "Date", "Time",
             "Timestamp", "UUID", "Array", "Seq", "List", "Map"],
            StringComparer.Ordinal);

    /// <summary>
    /// Substring test, so `slick-pg`, `play-slick` and any artefact merely containing "slick" all
    /// turn the module on.
    /// </summary>
    public bool Matches(ScalaContext ctx) =>
        ctx.Manifest.Contains("slick", StringComparison.OrdinalIgnoreCase);

    public void Contribute(ScalaContext ctx, ScalaModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        // Outside deep mode only the manifest signals count; the call-site and file scans below
        // are skipped.
        if (!ctx.Deep) return;

        // Both indexes are built once per run, not per type, so the loop over types stays a
        // dictionary lookup each.
        var columnsByTable = ByOwner(ctx, ColumnCall);
        var referencesByTable = ByOwner(ctx, ForeignKeyCall);
        var rowTypes = RowTypes(ctx);

        foreach (var type in ctx.Types)
        {
            // Return, not continue: once the cap is hit no later type can be added anyway.
            if (r.Entities.Count >= Cap) return;
            // Exact `Table` base only — `TableQuery` is the query object, not the
            // mapping itself.
            if (!type.BaseTypes.Any(b => RouteText.SimpleName(b) == "Table") ||
                TestFiles.IsTest(type.FilePath)) continue;

            // Only the first string argument of a `column` call is taken as the column name; calls
            // with no string argument are dropped, and duplicate names collapse to one.
            var columns = columnsByTable.TryGetValue(type.FullName, out var cols)
                ? cols.Where(c => c.StringArgs.Count > 0).Select(c => c.StringArgs[0])
                    .Distinct(StringComparer.Ordinal).ToList()
                : [];
            // Each class argument of a `foreignKey` call becomes a "reference" relation; a target
            // named twice appears once.
            var references = referencesByTable.TryGetValue(type.FullName, out var fks)
                ? fks.SelectMany(k => k.ClassArgs).Distinct(StringComparer.Ordinal)
                    .Select(t => new EntityRelation(t, "reference")).ToList()
                : [];
            // Falls back to the table class name when no row type was recovered, e.g. `Table[(Int,
            // String)]` or a scalar row.
            var entityName = rowTypes.TryGetValue(type.Name, out var row) ? row : type.Name;
            r.Entities.Add(new DataEntity(entityName, "Slick", columns, references,
                type.FilePath));
        }
    }

    // The enclosing mapping type of each call, keyed by that type's FullName.
    private static Dictionary<string, List<CallFact>> ByOwner(ScalaContext ctx, string method)
    {
        var index = new Dictionary<string, List<CallFact>>(StringComparer.Ordinal);
        foreach (var call in ctx.CallSites)
        {
            // Exact, case-sensitive method match.
            if (call.Method != method) continue;
            var enclosing = call.EnclosingFullName;
            if (enclosing is not { Length: > 0 }) continue;
            // The enclosing function/type tail is the member (`User.userId`); the
            // mapping type is its parent. Keep only direct-member calls.
            var dot = enclosing.LastIndexOf('.');
            // A dot at index 0 or none at all leaves no parent to key on, so such calls are
            // skipped.
            if (dot <= 0) continue;
            // `app.UserTable.userId` gives owner `app.UserTable`, which must equal the type's
            // FullName for the lookup in Contribute to hit.
            var owner = enclosing[..dot];
            if (!index.TryGetValue(owner, out var list)) index[owner] = list = [];
            list.Add(call);
        }
        return index;
    }

    // Mapping type name (`UserTable`) -> row type (`User`), from each
    // `class X(...) extends Table[Row](...)` declaration.
    private static Dictionary<string, string> RowTypes(ScalaContext ctx)
    {
        var rows = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in ctx.Files)
        {
            foreach (Match m in TableRowType.Matches(file.Text))
            {
                // `models.User` is reduced to `User` before the scalar check, so a qualified
                // scalar is filtered too.
                var row = RouteText.SimpleName(m.Groups[2].Value);
                if (ScalarRows.Contains(row)) continue;
                // Keyed by the bare class name; two files declaring the same class name leave the
                // last one matched.
                rows[m.Groups[1].Value] = row;
            }
        }
        return rows;
    }
}
