/*
 * Detects Beanie use and flags a database surface. On deep scans it hands PythonEntities.Extract a
 * spec naming Document as the base, adding at most 400 entities.
 */
using NorlaRix.Core.Models;
namespace NorlaRix.Core.Stacks.Python.Orm;

internal sealed class BeanieModule : IPythonModule
{
    /// <summary>
    /// The file test ignores case and matches the bare word anywhere, so even a comment mentioning
    /// beanie selects the module.
    /// </summary>
    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("beanie", StringComparison.OrdinalIgnoreCase)
        || ctx.Files.Any(f => f.Text.Contains("beanie", StringComparison.OrdinalIgnoreCase));

    private const int Cap = 400;
    private static readonly DepSignal[] Signals =
    [
        new("beanie", ProjectSurface.Database, "Beanie"),
    ];

    private static readonly PythonEntities.EntitySpec Entity = new()
    {
        Label = "Beanie",
        Bases = ["Document"],
    };

    public InfraSeams Seams { get; } = new()
    {
        DbBases = ["Document"],
    };

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (ctx.Deep) PythonEntities.Extract(ctx.Types, Entity, r.Entities, Cap);
    }
}
