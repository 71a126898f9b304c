/*
 * Recognises SQLModel from the manifest or source text and adds a Database signal on every scan.
 * In deep scans it extracts classes based on SQLModel.
 */
using NorlaRix.Core.Models;
namespace NorlaRix.Core.Stacks.Python.Orm;

/// <summary>
/// Detects SQLModel tables, which subclass SQLModel itself.
/// </summary>
internal sealed class SqlModelModule : IPythonModule
{
    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("sqlmodel", StringComparison.OrdinalIgnoreCase)
        || ctx.Files.Any(f => f.Text.Contains("sqlmodel", StringComparison.OrdinalIgnoreCase));

    private const int Cap = 400;
    private static readonly DepSignal[] Signals =
    [
        new("sqlmodel", ProjectSurface.Database, "SQLModel"),
    ];

    /// <summary>
    /// No IsFieldCall is set here. Only a Relationship call, in exact case, is given the
    /// "reference" kind.
    /// </summary>
    private static readonly PythonEntities.EntitySpec Entity = new()
    {
        Label = "SQLModel",
        Bases = ["SQLModel"],
        RelationKind = c => PythonEntities.Simple(c) == "Relationship" ? "reference" : null,
    };

    /// <summary>
    /// Session is the only database access type listed.
    /// </summary>
    public InfraSeams Seams { get; } = new()
    {
        DbBases = ["SQLModel"],
        DbTypes = ["Session"],
    };

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (ctx.Deep) PythonEntities.Extract(ctx.Types, Entity, r.Entities, Cap);
    }
}
