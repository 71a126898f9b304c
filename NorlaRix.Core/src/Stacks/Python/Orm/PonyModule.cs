/*
 * Detects Pony ORM and flags a database surface. On deep scans it passes Extract a spec for
 * Entity-based classes, capped at 400 entities.
 */
using NorlaRix.Core.Models;
namespace NorlaRix.Core.Stacks.Python.Orm;

internal sealed class PonyModule : IPythonModule
{
    /// <summary>
    /// The manifest test is a case-insensitive substring match on pony, while the source test needs
    /// the exact text pony.orm.
    /// </summary>
    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("pony", StringComparison.OrdinalIgnoreCase)
        || ctx.Files.Any(f => f.Text.Contains("pony.orm", StringComparison.Ordinal));

    private const int Cap = 400;
    private static readonly DepSignal[] Signals =
    [
        new("pony", ProjectSurface.Database, "Pony ORM"),
    ];

    /// <summary>
    /// Required, Optional, PrimaryKey and Set count as field calls, and only Set is given a
    /// relation, one-to-many.
    /// </summary>
    private static readonly PythonEntities.EntitySpec Entity = new()
    {
        Label = "Pony",
        Bases = ["Entity"],
        IsFieldCall = c => PythonEntities.Simple(c) is "Required" or "Optional" or "PrimaryKey" or "Set",
        RelationKind = c => PythonEntities.Simple(c) == "Set" ? "one-to-many" : null,
    };

    public InfraSeams Seams { get; } = new()
    {
        DbBases = ["Entity"],
    };

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (ctx.Deep) PythonEntities.Extract(ctx.Types, Entity, r.Entities, Cap);
    }
}
