/*
 * Detects a Node repository and turns its manifest, source files and the scanner's type and call
 * facts into one StackReport. Detect parses package.json, picks TypeScript or JavaScript, reads
 * source files only in deep mode and builds a NodeContext. It then runs every matching framework
 * module, in array order, against one shared NodeModuleResult, gathering their dispatched markers
 * and role-file rules along the way. Config findings are folded in next, exposed endpoints are
 * deduplicated, and in deep mode the endpoint and entity counts become high-confidence surfaces.
 * The static properties expose each module's vocabulary to callers outside this class.
 */
namespace NorlaRix.Core.Stacks.Node;

using NorlaRix.Core.Models;

/// <summary>Decomposition of the Node reader. The framework passes live under
/// <c>Stacks/Node/&lt;Tool&gt;/</c> and are run in the fixed order of <see cref="Modules"/>;
/// everything here is cross-framework infrastructure: manifest parsing, the HTTP leg, the
/// client-call leg, the data-leg catalogue and the module contract.</summary>
public sealed class NodeStackDetector : ILanguageStackDetector
{
    /// <summary>
    /// Order matters: modules contribute in this sequence, and Dedup keeps the first endpoint for a
    /// method and route, so an endpoint from an earlier module wins over a later duplicate.
    /// </summary>
    private static readonly INodeModule[] Modules = new INodeModule[]
    {
        new Next.NextModule(), new Nuxt.NuxtModule(), new React.ReactModule(), new Vue.VueModule(),
        new Angular.AngularModule(), new Nest.NestModule(), new Trpc.TrpcModule(), new Express.ExpressModule(),
        new Orm.OrmModule(), new Generic.GenericNodeModule(),
    };

    /// <summary>
    /// Yields one entry per module whether or not it matches any repo; a module that declares
    /// nothing contributes its interface default, here InfraSeams.None.
    /// </summary>
    internal static IEnumerable<InfraSeams> ModuleSeams => Modules.Select(m => m.Seams);

    internal static IEnumerable<IReadOnlyCollection<string>> ModuleNonPivots => Modules.Select(m => m.NonPivotMethods);

    internal static IEnumerable<IReadOnlyCollection<string>> ModuleStdlib => Modules.Select(m => m.StdlibMethods);

    internal static IEnumerable<FrameworkEntryPoints> ModuleEntryPoints => Modules.Select(m => m.EntryPoints);

    internal static IEnumerable<MarkupVocabulary> ModuleMarkup => Modules.Select(m => m.Markup);

    internal static IEnumerable<ReferenceVocabulary> ModuleReferences => Modules.Select(m => m.References);

    public bool Matches(RepoScan scan) => scan.Any("package.json");

    public StackReport Detect(
        RepoScan scan,
        IReadOnlyList<TypeShape> types,
        IReadOnlyList<CallFact> callSites,
        Config.ConfigFindings config,
        bool deep)
    {
        var manifest = ManifestParser.PackageJson(scan);
        // A project counts as TypeScript if tsconfig.json exists or the manifest text contains the
        // quoted token "typescript", matched case-insensitively, as a devDependency entry would
        // supply.
        bool typescript = scan.Any("tsconfig.json")
            || manifest.MatchText.Contains("\"typescript\"", StringComparison.OrdinalIgnoreCase);
        string language = typescript ? "TypeScript" : "JavaScript";

        // Outside deep mode the modules see an empty file list, and the count-based surfaces below
        // are skipped too.
        IReadOnlyList<SourceFile> files = deep ? SourceScan.Read(scan.Root) : Array.Empty<SourceFile>();
        // Suffix filtering keeps other languages' findings out: "api/server.ts" passes,
        // "api/server.py" is dropped.
        var nodeTypes = types.Where(t => IsNodeFile(t.FilePath)).ToList();
        var nodeCalls = callSites.Where(c => IsNodeFile(c.FilePath)).ToList();
        var ctx = new NodeContext(scan, files, manifest.MatchText, language, deep, nodeTypes, nodeCalls);

        var result = new NodeModuleResult();
        // Ordinal set, so a marker declared by several modules is reported once, while markers
        // differing only in case stay distinct.
        var dispatched = new HashSet<string>(StringComparer.Ordinal);
        var roleFiles = new List<FileRoleRule>();
        foreach (var module in Modules)
        {
            // A module that does not match adds nothing at all, including its markers and role
            // files.
            if (!module.Matches(ctx)) continue;
            module.Contribute(ctx, result);
            dispatched.UnionWith(module.DispatchedMarkers);
            roleFiles.AddRange(module.RoleFiles);
        }

        // Runs after every module so config-derived surfaces land in the same accumulator the
        // modules filled.
        StackShared.FoldConfig(result.Surfaces, config);
        var accum = result.Surfaces;

        // Only exposed endpoints are deduplicated; consumed endpoints are counted and reported as
        // collected.
        var exposed = Dedup(result.Endpoints);
        if (deep)
        {
            // Example: 1 endpoint gives "1 exposed endpoint", 3 give "3 exposed endpoints".
            if (exposed.Count > 0)
                accum.Add(ProjectSurface.ApiServer, Confidence.High,
                    $"{exposed.Count} exposed endpoint{Plural(exposed.Count)}");
            if (result.Consumed.Count > 0)
                accum.Add(ProjectSurface.ApiClient, Confidence.High,
                    $"{result.Consumed.Count} consumed endpoint{Plural(result.Consumed.Count)} (fetch/axios/http)");
            // Example: 1 entity gives "1 ORM entity", 2 give "2 ORM entities".
            if (result.Entities.Count > 0)
                accum.Add(ProjectSurface.Database, Confidence.High,
                    $"{result.Entities.Count} ORM entit{(result.Entities.Count == 1 ? "y" : "ies")}");
        }

        // Falls back to "Node.js" only when neither the modules nor the config recorded any
        // framework.
        var frameworks = accum.Frameworks.Count > 0
            ? accum.Frameworks
            : new[] { "Node.js" };
        return new StackReport(Language: language, Frameworks: frameworks, Surfaces: accum.Surfaces,
                               Evidence: accum.Evidence, Endpoints: exposed, ConsumedEndpoints: result.Consumed)
        {
            Middleware = result.Middleware,
            Entities = result.Entities,
            PageRoutes = result.PageRoutes,
            StateArtifacts = result.State,
            ComponentAliases = result.Aliases,
            TemplatePairings = result.TemplatePairings,
            Technologies = accum.Technologies,
            DispatchedMarkers = dispatched.ToArray(),
            RoleFiles = roleFiles,
        };
    }

    private static string Plural(int n) => n == 1 ? "" : "s";

    /// <summary>File extensions handled by this stack — the FILE-scoping, so a finding from another
    /// language never enters the Node/TS type and call-site sets.</summary>
    private static readonly string[] NodeExtensions = { ".ts", ".tsx", ".mts", ".cts", ".js", ".jsx", ".mjs", ".cjs", ".vue", ".svelte" };

    private static bool IsNodeFile(string path) =>
        NodeExtensions.Any(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase));

    /// <summary>Collapse endpoints that two contributions name with the same HTTP method and route
    /// (compared case-insensitively). First wins, so the contribution of the module that ran
    /// earlier keeps its identity.</summary>
    private static List<Endpoint> Dedup(List<Endpoint> endpoints)
    {
        // Keys such as "GET /users" and "get /Users" compare equal, so the second is dropped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var kept = new List<Endpoint>(endpoints.Count);
        foreach (var e in endpoints)
            if (seen.Add(e.HttpMethod + " " + e.Route))
                kept.Add(e);
        return kept;
    }
}
