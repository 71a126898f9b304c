/*
 * Runs every matching Python module against one shared context and one shared result, then
 * collapses duplicates, adds count-based surfaces in deep mode and packs everything into a
 * StackReport. Module order matters because endpoint caps are checked against the shared list, and
 * the first entity, middleware or endpoint with a given key wins. Outside deep mode no source
 * files are read, so modules see only the manifest and the parsed types.
 */
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks.Config;
using NorlaRix.Core.Stacks.Python.Aiohttp;
using NorlaRix.Core.Stacks.Python.Bottle;
using NorlaRix.Core.Stacks.Python.CherryPy;
using NorlaRix.Core.Stacks.Python.Django;
using NorlaRix.Core.Stacks.Python.Falcon;
using NorlaRix.Core.Stacks.Python.FastApi;
using NorlaRix.Core.Stacks.Python.Flask;
using NorlaRix.Core.Stacks.Python.Generic;
using NorlaRix.Core.Stacks.Python.Litestar;
using NorlaRix.Core.Stacks.Python.Orm;
using NorlaRix.Core.Stacks.Python.Pyramid;
using NorlaRix.Core.Stacks.Python.Quart;
using NorlaRix.Core.Stacks.Python.Sanic;
using NorlaRix.Core.Stacks.Python.Starlette;
using NorlaRix.Core.Stacks.Python.Tornado;

namespace NorlaRix.Core.Stacks.Python;

/// <summary>
/// Detects Python projects. Each framework or library is one
/// <see cref="IPythonModule"/>; every matching module in <see cref="Modules"/>
/// contributes, in declaration order.
/// </summary>
public sealed class PythonStackDetector : ILanguageStackDetector
{
    /// <summary>
    /// Lazy projections over Modules in its order, so they see the same instances the detector
    /// runs.
    /// </summary>
    internal static IEnumerable<InfraSeams> ModuleSeams => Modules.Select(m => m.Seams);
    internal static IEnumerable<FrameworkEntryPoints> ModuleEntryPoints => Modules.Select(m => m.EntryPoints);
    internal static IEnumerable<ReferenceVocabulary> ModuleReferences => Modules.Select(m => m.References);

    private static readonly string[] PythonExtensions = { ".py", ".pyi" };

    private static readonly string[] ExtraIgnore = { "migrations", "site-packages", ".venv", "env", "eggs" };

    // One instance per framework or library, in evaluation order.
    private static readonly IPythonModule[] Modules =
    {
        new DjangoModule(),
        new FlaskModule(),
        new FastApiModule(),
        new StarletteModule(),
        new LitestarModule(),
        new SanicModule(),
        new TornadoModule(),
        new QuartModule(),
        new FalconModule(),
        new BottleModule(),
        new PyramidModule(),
        new AiohttpModule(),
        new CherryPyModule(),
        new SqlAlchemyModule(),
        new SqlModelModule(),
        new TortoiseModule(),
        new PeeweeModule(),
        new PonyModule(),
        new BeanieModule(),
        new MongoEngineModule(),
        new PydanticModule(),
        new MarshmallowModule(),
        new GenericPythonModule(),
    };

    private static readonly string[] SkipFiles = { "test_", "_test", "conftest" };

    /// <inheritdoc />
    public bool Matches(RepoScan scan) =>
        scan.Any("*.py") || scan.Any("requirements.txt") || scan.Any("pyproject.toml")
        || scan.Any("Pipfile") || scan.Any("manage.py");

    /// <inheritdoc />
    public StackReport Detect(RepoScan scan, IReadOnlyList<TypeShape> types,
        IReadOnlyList<CallFact> callSites, ConfigFindings config, bool deep)
    {
        // In deep mode each file's text goes through SourceText.StripPython before any module
        // reads it. Shallow mode hands modules an empty list, so file-text checks in Matches and
        // the per-file route walks find nothing.
        IReadOnlyList<ScannedFile> files = deep
            ? SourceWalk.Read(scan.Root, PythonExtensions, ExtraIgnore, 2500, 8, SkipFiles)
                .Select(f => new ScannedFile(f.Path, SourceText.StripPython(f.Text))).ToList()
            : Array.Empty<ScannedFile>();

        var ctx = new PythonContext(scan, files, PythonManifest.Read(scan), deep, types);
        // One result for all modules, so their endpoints, entities and middleware accumulate in
        // the same lists.
        var result = new PythonModuleResult();
        var dispatched = new HashSet<string>(StringComparer.Ordinal);

        // Every matching module contributes, in declaration order.
        foreach (var module in Modules)
        {
            if (!module.Matches(ctx)) continue;
            module.Contribute(ctx, result);
            // Markers come only from modules that matched, and the set drops repeats across
            // modules.
            dispatched.UnionWith(module.DispatchedMarkers);
        }

        // Config findings are folded in after all modules have run, on top of what their
        // dependency signals recorded.
        StackShared.FoldConfig(result.Surfaces, config);
        var surfaces = result.Surfaces;

        var entities = result.Entities.GroupBy(e => e.Name).Select(g => g.First()).ToList();
        // Each module builds its own seen set, so one route found by several modules lands here
        // more than once, and Distinct keeps the first per method, route and handler.
        var endpoints = Distinct(result.Endpoints);
        var consumed = Distinct(result.Consumed);
        var middleware = result.Middleware.GroupBy(m => m.Name).Select(g => g.First()).ToList();

        // These counts use the de-duplicated lists; for example, 3 endpoints give "3 exposed
        // endpoints" and 1 entity gives "1 ORM entity".
        if (deep)
        {
            if (endpoints.Count > 0)
            {
                surfaces.Add(ProjectSurface.ApiServer, Confidence.High,
                    $"{endpoints.Count} exposed endpoint{Plural(endpoints.Count)}");
            }

            if (consumed.Count > 0)
            {
                surfaces.Add(ProjectSurface.ApiClient, Confidence.High,
                    $"{consumed.Count} consumed endpoint{Plural(consumed.Count)}");
            }

            if (entities.Count > 0)
            {
                surfaces.Add(ProjectSurface.Database, Confidence.High,
                    $"{entities.Count} ORM entit{(entities.Count == 1 ? "y" : "ies")}");
            }
        }

        // When no module or config recorded a framework, the report names just "Python".
        var frameworks = surfaces.Frameworks.Count > 0 ? surfaces.Frameworks : new[] { "Python" };

        return new StackReport(
            Language: "Python",
            Frameworks: frameworks,
            Surfaces: surfaces.Surfaces,
            Evidence: surfaces.Evidence,
            Endpoints: endpoints,
            ConsumedEndpoints: consumed)
        {
            Middleware = middleware,
            Entities = entities,
            Technologies = surfaces.Technologies,
            DispatchedMarkers = dispatched.ToArray(),
            DispatchedNames = result.DispatchedNames.Distinct(StringComparer.Ordinal).ToArray(),
        };
    }

    /// <summary>
    /// The key is compared case-sensitively, so "GET /users list" and "GET /users List" both
    /// survive, whereas the seen sets the modules create use OrdinalIgnoreCase.
    /// </summary>
    private static List<Endpoint> Distinct(List<Endpoint> endpoints) =>
        endpoints.GroupBy(e => $"{e.HttpMethod} {e.Route} {e.Handler}").Select(g => g.First()).ToList();

    private static string Plural(int n) => n == 1 ? "" : "s";
}
