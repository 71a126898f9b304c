/*
 * Detects database access in a C# project and, in deep mode, extracts its entity model. Matches
 * accepts either a data-access package fragment in the manifest or, in deep mode, a DbContext
 * subclass or a class marked [Table], [Keyless] or [Owned]. Contribute records Database surfaces
 * backed by the manifest. In deep mode it then adds the AST evidence and fills r.Entities through
 * EfEntities.Extract with its default cap of 200.
 */
using NorlaRix.Core.DataModel;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;
using NorlaRix.Core.Stacks.CSharp;

namespace NorlaRix.Core.Stacks.CSharp.EntityFramework;

/// <summary>Database access: Entity Framework Core and the other data-access packages named in the manifest. With deep
/// analysis it also uses <c>DbContext</c> subclasses and data-annotated classes from the types pass, whose entities
/// are derived by <see cref="EfEntities"/>.</summary>
internal sealed class EntityFrameworkModule : ICSharpModule
{
    private static readonly string[] Markers =
    [
        "entityframeworkcore", "dapper", "npgsql", "microsoft.data.sqlclient", "mysqlconnector",
        "microsoft.data.sqlite", "oracle.manageddataaccess", "mongodb.driver", "nhibernate"
    ];

    /// <summary>
    /// EF Core is listed under two fragments, with and without the microsoft. prefix, both carrying
    /// the same label.
    /// </summary>
    private static readonly DepSignal[] Signals =
    [
        new DepSignal("microsoft.entityframeworkcore", ProjectSurface.Database, "EF Core"),
        new DepSignal("entityframeworkcore", ProjectSurface.Database, "EF Core"),
        new DepSignal("dapper", ProjectSurface.Database, "Dapper"),
        new DepSignal("npgsql", ProjectSurface.Database, "Postgres"),
        new DepSignal("microsoft.data.sqlclient", ProjectSurface.Database, "SQL Server"),
        new DepSignal("mysqlconnector", ProjectSurface.Database, "MySQL"),
        new DepSignal("microsoft.data.sqlite", ProjectSurface.Database, "SQLite"),
        new DepSignal("oracle.manageddataaccess", ProjectSurface.Database, "Oracle"),
        new DepSignal("mongodb.driver", ProjectSurface.Database, "MongoDB"),
        new DepSignal("nhibernate", ProjectSurface.Database, "NHibernate")
    ];

    public InfraSeams Seams { get; } = new() { DbBases = ["DbContext", "IdentityDbContext"] };

    public bool Matches(CSharpContext ctx)
        => Markers.Any(m => ctx.Manifest.Contains(m, StringComparison.OrdinalIgnoreCase))
           || (ctx.Deep && HasDataAst(ctx));

    public void Contribute(CSharpContext ctx, CSharpModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);

        // AST checks and entity extraction need ctx.Types, so outside deep mode only manifest
        // evidence is recorded.
        if (!ctx.Deep)
        {
            return;
        }

        if (HasDataAst(ctx))
        {
            r.Surfaces.Add(ProjectSurface.Database, Confidence.High, ": DbContext / [Table]");
        }

        EfEntities.Extract(ctx.Types, r.Entities);

        if (r.Entities.Count > 0)
        {
            // The count covers everything in r.Entities, including entries added before this call;
            // 1 gives "1 EF entity" and 3 gives "3 EF entities".
            r.Surfaces.Add(ProjectSurface.Database, Confidence.High, $"{r.Entities.Count} EF entit{(r.Entities.Count == 1 ? "y" : "ies")}");
        }
    }

    private static bool HasDataAst(CSharpContext ctx)
        => StackSignal.AnyBase(ctx.Types, ["DbContext", "IdentityDbContext"])
           || StackSignal.AnyAnnotation(ctx.Types, ["Table", "Keyless", "Owned"]);
}
