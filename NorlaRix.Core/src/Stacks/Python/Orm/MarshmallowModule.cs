/*
 * Recognises Marshmallow from the manifest or any source text and records its dependency signal on
 * every scan. In deep scans it also extracts schema classes, with their fields and relations, as
 * entities.
 */
using NorlaRix.Core.Models;
namespace NorlaRix.Core.Stacks.Python.Orm;

/// <summary>
/// Detects Marshmallow schemas; Signals carry ProjectSurface.None because a serialisation library
/// implies no storage or server capability on its own.
/// </summary>
internal sealed class MarshmallowModule : IPythonModule
{
    /// <summary>
    /// Both checks are case-insensitive substring tests, so a mention in a comment or string also
    /// matches.
    /// </summary>
    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("marshmallow", StringComparison.OrdinalIgnoreCase)
        || ctx.Files.Any(f => f.Text.Contains("marshmallow", StringComparison.OrdinalIgnoreCase));

    private const int Cap = 400;
    private static readonly DepSignal[] Signals =
    [
        new("marshmallow", ProjectSurface.None, "Marshmallow"),
    ];

    /// <summary>
    /// A call counts as a field only when its text begins with "fields." in exact case. The name
    /// from Simple maps Nested and Pluck to "reference", List to "one-to-many", and anything else
    /// to no relation.
    /// </summary>
    private static readonly PythonEntities.EntitySpec Entity = new()
    {
        Label = "Marshmallow",
        Bases = ["Schema", "SQLAlchemyAutoSchema", "SQLAlchemySchema"],
        IsFieldCall = c => c.StartsWith("fields.", StringComparison.Ordinal),
        RelationKind = c => PythonEntities.Simple(c) switch
        {
            "Nested" or "Pluck" => "reference",
            "List" => "one-to-many",
            _ => null,
        },
    };

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (ctx.Deep) PythonEntities.Extract(ctx.Types, Entity, r.Entities, Cap);
    }
}
