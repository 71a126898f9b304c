/*
 * Recognises SQLAlchemy from the manifest or source text and adds a Database signal on every scan.
 * In deep scans it extracts declarative model classes with their columns and relationships.
 */
using NorlaRix.Core.Models;
namespace NorlaRix.Core.Stacks.Python.Orm;

/// <summary>
/// Detects SQLAlchemy declarative models and the session and engine types used to reach the
/// database.
/// </summary>
internal sealed class SqlAlchemyModule : IPythonModule
{
    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("sqlalchemy", StringComparison.OrdinalIgnoreCase)
        || ctx.Files.Any(f => f.Text.Contains("sqlalchemy", StringComparison.OrdinalIgnoreCase));

    private const int Cap = 400;
    private static readonly DepSignal[] Signals =
    [
        new("sqlalchemy", ProjectSurface.Database, "SQLAlchemy"),
    ];

    /// <summary>
    /// Column and mapped_column calls count as fields, and a relationship call counts as a
    /// "reference". The match is exact-case, so a Relationship call yields no relation here.
    /// </summary>
    private static readonly PythonEntities.EntitySpec Entity = new()
    {
        Label = "SQLAlchemy",
        Bases = ["Base", "DeclarativeBase"],
        IsFieldCall = c => PythonEntities.Simple(c) is "Column" or "mapped_column",
        RelationKind = c => PythonEntities.Simple(c) == "relationship" ? "reference" : null,
    };

    /// <summary>
    /// Base and DeclarativeBase are also offered as seam bases, and the session and engine types
    /// are listed as database access types.
    /// </summary>
    public InfraSeams Seams { get; } = new()
    {
        DbBases = ["Base", "DeclarativeBase"],
        DbTypes = ["Session", "AsyncSession", "Engine", "sessionmaker"],
    };

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (ctx.Deep) PythonEntities.Extract(ctx.Types, Entity, r.Entities, Cap);
    }
}
