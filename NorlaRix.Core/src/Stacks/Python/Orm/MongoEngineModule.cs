/*
 * Detects MongoEngine and flags a database surface. On deep scans it hands PythonEntities.Extract
 * a spec describing MongoEngine document bases and field calls, capped at 400 entities.
 */
using NorlaRix.Core.Models;
namespace NorlaRix.Core.Stacks.Python.Orm;

internal sealed class MongoEngineModule : IPythonModule
{
    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("mongoengine", StringComparison.OrdinalIgnoreCase)
        || ctx.Files.Any(f => f.Text.Contains("mongoengine", StringComparison.OrdinalIgnoreCase));

    private const int Cap = 400;
    private static readonly DepSignal[] Signals =
    [
        new("mongoengine", ProjectSurface.Database, "MongoEngine"),
    ];

    /// <summary>
    /// A call counts as a field when its simple name ends in Field. ReferenceField and
    /// EmbeddedDocumentField map to reference and ListField to one-to-many; other names, such as
    /// StringField, get no relation.
    /// </summary>
    private static readonly PythonEntities.EntitySpec Entity = new()
    {
        Label = "MongoEngine",
        Bases = ["Document", "EmbeddedDocument"],
        IsFieldCall = c => PythonEntities.Simple(c).EndsWith("Field", StringComparison.Ordinal),
        RelationKind = c => PythonEntities.Simple(c) switch
        {
            "ReferenceField" or "EmbeddedDocumentField" => "reference",
            "ListField" => "one-to-many",
            _ => null,
        },
    };

    public InfraSeams Seams { get; } = new()
    {
        DbBases = ["Document", "EmbeddedDocument"],
    };

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (ctx.Deep) PythonEntities.Extract(ctx.Types, Entity, r.Entities, Cap);
    }
}
