using System.Text.RegularExpressions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Node.Orm;

/// <summary>
/// The Node data layer: TypeORM entities (decorated classes, through <see cref="OrmEntities"/>),
/// Prisma models (<c>*.prisma</c>) and Mongoose models (<c>mongoose.model('Name', …)</c>).
/// </summary>
internal sealed class OrmModule : INodeModule
{
    private const int Cap = 200;

    private static readonly DepSignal[] Signals =
    [
        new DepSignal("\"typeorm\"", ProjectSurface.Database, "TypeORM"),
        new DepSignal("\"@prisma/client\"", ProjectSurface.Database, "Prisma"),
        new DepSignal("\"prisma\"", ProjectSurface.Database, "Prisma"),
        new DepSignal("\"mongoose\"", ProjectSurface.Database, "Mongoose"),
    ];

    private static readonly IReadOnlySet<string> EntityMarkers = new HashSet<string>(StringComparer.Ordinal) { "Entity", "ViewEntity" };

    private static readonly IReadOnlySet<string> ColumnMarkers = new HashSet<string>(StringComparer.Ordinal)
    {
        "Column", "PrimaryColumn", "PrimaryGeneratedColumn", "CreateDateColumn", "UpdateDateColumn",
        "DeleteDateColumn", "VersionColumn", "ObjectIdColumn",
    };

    private static readonly IReadOnlyDictionary<string, string> RelationKinds = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["OneToMany"] = "one-to-many",
        ["ManyToOne"] = "many-to-one",
        ["OneToOne"] = "one-to-one",
        ["ManyToMany"] = "many-to-many",
    };

    private static readonly Regex PrismaModel = new(@"^\s*model\s+(\w+)\s*\{(.*?)^\s*\}", RegexOptions.Multiline | RegexOptions.Singleline | RegexOptions.Compiled);

    private static readonly Regex PrismaField = new(@"^\s*(\w+)\s+(\w+)(\[\])?\??", RegexOptions.Multiline | RegexOptions.Compiled);

    private static readonly Regex MongooseModel = new(@"\bmodel\s*(?:<[^>]*>)?\s*\(\s*['""](\w+)['""]", RegexOptions.Compiled);

    public InfraSeams Seams { get; } = new()
    {
        DbTypes =
        [
            // Prisma
            "PrismaClient",
            // TypeORM — the data source and what it hands out.
            "DataSource", "EntityManager", "Repository",
            // Mongoose
            "Model", "Connection",
        ],
    };

    public bool Matches(NodeContext ctx) => Signals.Any(s => ctx.PackageJson.Contains(s.Needle, StringComparison.OrdinalIgnoreCase));

    public void Contribute(NodeContext ctx, NodeModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.PackageJson, Signals, Confidence.High);

        OrmEntities.Extract(ctx.Types.Where(t => t.Kind is SymbolKind.Class),
            "TypeORM", EntityMarkers, ColumnMarkers, RelationKinds, r.Entities, Cap);

        foreach (var (path, text) in ctx.Scan.ReadEach("*.prisma"))
            Prisma(path, text, r.Entities);

        foreach (var f in ctx.Files)
            foreach (Match m in MongooseModel.Matches(f.Text))
                Add(r.Entities, new DataEntity(m.Groups[1].Value, "Mongoose", [], [], f.Path));
    }

    /// <summary>
    /// One entity per <c>model</c> block. A field whose type names another model is a relation
    /// (<c>Type[]</c> one-to-many, else many-to-one); any other field is a column.
    /// </summary>
    private static void Prisma(string path, string text, List<DataEntity> into)
    {
        var blocks = PrismaModel.Matches(text);
        var models = blocks.Select(m => m.Groups[1].Value).ToHashSet(StringComparer.Ordinal);
        foreach (Match m in blocks)
        {
            var fields = new List<string>();
            var relations = new List<EntityRelation>();
            foreach (Match f in PrismaField.Matches(m.Groups[2].Value))
            {
                if (models.Contains(f.Groups[2].Value))
                    relations.Add(new EntityRelation(f.Groups[2].Value, f.Groups[3].Success ? "one-to-many" : "many-to-one"));
                else
                    fields.Add(f.Groups[1].Value);
            }
            Add(into, new DataEntity(m.Groups[1].Value, "Prisma", fields, relations, path));
        }
    }

    /// <summary>The first entity of a name wins, as in <see cref="OrmEntities.Extract"/>.</summary>
    private static void Add(List<DataEntity> into, DataEntity entity)
    {
        if (into.Count < Cap && into.All(e => e.Name != entity.Name)) into.Add(entity);
    }
}
