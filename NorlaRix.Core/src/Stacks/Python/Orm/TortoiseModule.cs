/*
 * Recognises Tortoise ORM from the manifest or source text and adds a Database signal on every
 * scan. In deep scans it extracts Model subclasses with their fields and relations.
 */
using NorlaRix.Core.Models;
namespace NorlaRix.Core.Stacks.Python.Orm;

/// <summary>
/// Detects Tortoise ORM models, which derive from Model.
/// </summary>
internal sealed class TortoiseModule : IPythonModule
{
    /// <summary>
    /// The case-insensitive "tortoise" substring matches any mention, not only an import.
    /// </summary>
    public bool Matches(PythonContext ctx) =>
        ctx.Manifest.Contains("tortoise", StringComparison.OrdinalIgnoreCase)
        || ctx.Files.Any(f => f.Text.Contains("tortoise", StringComparison.OrdinalIgnoreCase));

    private const int Cap = 400;
    private static readonly DepSignal[] Signals =
    [
        new("tortoise", ProjectSurface.Database, "Tortoise ORM"),
    ];

    /// <summary>
    /// Fields are calls that begin with "fields." in exact case. ForeignKeyField, OneToOneField and
    /// ManyToManyField map to many-to-one, one-to-one and many-to-many, and other calls get no
    /// relation.
    /// </summary>
    private static readonly PythonEntities.EntitySpec Entity = new()
    {
        Label = "Tortoise",
        Bases = ["Model"],
        IsFieldCall = c => c.StartsWith("fields.", StringComparison.Ordinal),
        RelationKind = c => PythonEntities.Simple(c) switch
        {
            "ForeignKeyField" => "many-to-one",
            "OneToOneField" => "one-to-one",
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
