/*
 * Recognises Peewee from the manifest or source text and adds a Database signal on every scan. In
 * deep scans it reports Model subclasses with their fields and their foreign-key or many-to-many
 * relations.
 */
using NorlaRix.Core.Models;
namespace NorlaRix.Core.Stacks.Python.Orm;

/// <summary>
/// Detects Peewee; its entities are subclasses of Model.
/// </summary>
internal sealed class PeeweeModule : IPythonModule
{
    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("peewee", StringComparison.OrdinalIgnoreCase)
        || ctx.Files.Any(f => f.Text.Contains("peewee", StringComparison.OrdinalIgnoreCase));

    private const int Cap = 400;
    private static readonly DepSignal[] Signals =
    [
        new("peewee", ProjectSurface.Database, "Peewee"),
    ];

    /// <summary>
    /// A call is a field when its simple name ends in "Field", case-sensitive. ForeignKeyField maps
    /// to "many-to-one" and ManyToManyField to "many-to-many", while other fields such as CharField
    /// carry no relation.
    /// </summary>
    private static readonly PythonEntities.EntitySpec Entity = new()
    {
        Label = "Peewee",
        Bases = ["Model"],
        IsFieldCall = c => PythonEntities.Simple(c).EndsWith("Field", StringComparison.Ordinal),
        RelationKind = c => PythonEntities.Simple(c) switch
        {
            "ForeignKeyField" => "many-to-one",
            "ManyToManyField" => "many-to-many",
            _ => null,
        },
    };

    public InfraSeams Seams { get; } = new()
    {
        DbBases = ["Model"],
    };

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (ctx.Deep) PythonEntities.Extract(ctx.Types, Entity, r.Entities, Cap);
    }
}
