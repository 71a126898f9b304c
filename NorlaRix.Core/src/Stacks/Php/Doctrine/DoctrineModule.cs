using System.Text.RegularExpressions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Php.Doctrine;

/// <summary>
/// Doctrine — entities and their columns and relations through the shared
/// <see cref="OrmEntities.Extract"/> core, plus the legacy <c>@ORM\Entity</c> docblock
/// annotation that the attribute pass cannot read.
/// </summary>
internal sealed class DoctrineModule : IPhpModule
{
    /// <summary>
    /// Shared cap for attribute and docblock entities together.
    /// </summary>
    private const int EntityCap = 200;

    private static readonly IReadOnlySet<string> EntityMarkers = new HashSet<string>(StringComparer.Ordinal) { "Entity" };
    private static readonly IReadOnlySet<string> ColumnMarkers = new HashSet<string>(StringComparer.Ordinal) { "Column", "Id" };
    private static readonly IReadOnlyDictionary<string, string> RelationKinds = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["OneToMany"] = "one-to-many", ["ManyToOne"] = "many-to-one", ["OneToOne"] = "one-to-one", ["ManyToMany"] = "many-to-many",
    };

    /// <summary>
    /// A project without the Doctrine packages still matches when any file names `ORM\Entity`.
    /// </summary>
    public bool Matches(PhpContext ctx) =>
        ctx.Composer.Contains("doctrine/orm", StringComparison.OrdinalIgnoreCase) ||
        ctx.Composer.Contains("doctrine/dbal", StringComparison.OrdinalIgnoreCase) ||
        ctx.Files.Any(f => f.Text.Contains("ORM\\Entity", StringComparison.Ordinal));

    public void Contribute(PhpContext ctx, PhpModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Composer, Signals);
        // Entity extraction is a conclusion, so it waits for the Deep gate; package signals do
        // not.
        if (!ctx.Deep) return;

        // Traits are read as well as classes.
        OrmEntities.Extract(ctx.Types.Where(t => t.Kind is SymbolKind.Class or SymbolKind.Trait),
            "Doctrine", EntityMarkers, ColumnMarkers, RelationKinds, r.Entities, EntityCap);

        // The legacy entity convention is a docblock the attribute pass above cannot read
        // (`@ORM\Entity` in a comment, no attribute class). Each class whose docblock carries
        // the marker becomes an entity by name, so a legacy entity is a node, not a blind spot.
        foreach (var f in ctx.Files)
            if (r.Entities.Count < EntityCap && f.Text.Contains("@ORM\\Entity", StringComparison.Ordinal) &&
                !f.Text.Contains("#[ORM\\Entity", StringComparison.Ordinal))
                DocblockEntity(f.Text, r.Entities, f.Path);
    }

    /// One entity per docblock-annotated class, unless one of that name is already known;
    /// the entity node takes its own file as its source, like every attribute entity.
    private static void DocblockEntity(string src, List<DataEntity> into, string sourceFile)
    {
        // Classes already in the list, from the attribute pass or an earlier file, are skipped by
        // exact name, so a name is added only once.
        foreach (Match m in DocblockEntityClass.Matches(src))
        {
            var name = m.Groups[1].Value;
            // Linear scan of the whole list per match; bounded by the entity cap.
            if (into.All(e => e.Name != name))
                into.Add(new DataEntity(name, "Doctrine",
                    Array.Empty<string>(), Array.Empty<EntityRelation>(), sourceFile));
        }
    }

    // One annotated class. `[\s\S]` spans the multi-line docblock out to the `class` keyword; the
    // 400-char window keeps it to that comment and not a later entity's.
    private static readonly Regex DocblockEntityClass = new(
        @"@ORM\\Entity\b[\s\S]{0,400}?\bclass\s+(\w+)", RegexOptions.Compiled);

    public InfraSeams Seams { get; } = new()
    {
        DbBases = ["ServiceEntityRepository", "EntityRepository"],
        DbTypes = ["EntityManagerInterface"],
    };

    private static readonly DepSignal[] Signals =
    [
        new("doctrine/orm", ProjectSurface.Database, Framework: "Doctrine"),
        new("doctrine/dbal", ProjectSurface.Database),
    ];
}
