/*
 * Recognises Pydantic from the manifest or source text, and its signal adds no surface. Deep scans
 * list BaseModel subclasses as entities.
 */
using NorlaRix.Core.Models;
namespace NorlaRix.Core.Stacks.Python.Orm;

/// <summary>
/// Detects Pydantic models, which derive from BaseModel; without field rules only the classes are
/// reported.
/// </summary>
internal sealed class PydanticModule : IPythonModule
{
    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("pydantic", StringComparison.OrdinalIgnoreCase)
        || ctx.Files.Any(f => f.Text.Contains("pydantic", StringComparison.OrdinalIgnoreCase));

    private const int Cap = 400;
    /// <summary>
    /// ProjectSurface.None keeps the dependency recorded without implying any storage or server
    /// capability.
    /// </summary>
    private static readonly DepSignal[] Signals =
    [
        new("pydantic", ProjectSurface.None, "Pydantic"),
    ];

    private static readonly PythonEntities.EntitySpec Entity = new()
    {
        Label = "Pydantic",
        Bases = ["BaseModel"],
    };

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        // Only deep scans extract entities, and Cap is the limit passed to Extract.
        if (ctx.Deep) PythonEntities.Extract(ctx.Types, Entity, r.Entities, Cap);
    }
}
