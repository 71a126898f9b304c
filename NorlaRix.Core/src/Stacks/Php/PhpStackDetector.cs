/*
 * Works out which PHP frameworks and project surfaces a repository has. Detect keeps only the
 * parsed types and calls from `.php` files and, in deep mode only, reads PHP-family source files.
 * It bundles these with the Composer text into one PhpContext. Each module whose Matches holds
 * then writes into a shared PhpModuleResult, in the fixed order of Modules. Deep mode then adds
 * CMS findings and surfaces counted from endpoints, consumed calls and entities. PhpWorkers lets a
 * module count job and console-command classes from its own base-type and attribute names.
 */
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks.Cms;
using NorlaRix.Core.Stacks.Config;
using NorlaRix.Core.Stacks.Php.CodeIgniter;
using NorlaRix.Core.Stacks.Php.Doctrine;
using NorlaRix.Core.Stacks.Php.Generic;
using NorlaRix.Core.Stacks.Php.Laravel;
using NorlaRix.Core.Stacks.Php.Slim;
using NorlaRix.Core.Stacks.Php.Symfony;

namespace NorlaRix.Core.Stacks.Php;

/// <summary>Detects PHP files/manifests. The surface module: Laravel/Symfony/Lumen/Slim/
/// CodeIgniter/generic web routing, Doctrine/Eloquent entities, Guzzle consumption, jobs/
/// commands, and Composer-library / plugin framing.</summary>
public sealed class PhpStackDetector : ILanguageStackDetector
{
    /// <summary>
    /// These Module* views read each module's vocabularies in Modules order; being properties, they
    /// read the static array only when called.
    /// </summary>
    internal static IEnumerable<InfraSeams> ModuleSeams => Modules.Select(m => m.Seams);

    internal static IEnumerable<ConfigVocabulary> ModuleConfigs => Modules.Select(m => m.Config);

    internal static IEnumerable<IReadOnlyCollection<string>> ModuleNonPivots => Modules.Select(m => m.NonPivotMethods);

    internal static IEnumerable<IReadOnlyCollection<string>> ModuleStdlib => Modules.Select(m => m.StdlibMethods);

    internal static IEnumerable<FrameworkEntryPoints> ModuleEntryPoints => Modules.Select(m => m.EntryPoints);

    internal static IEnumerable<MarkupVocabulary> ModuleMarkup => Modules.Select(m => m.Markup);

    internal static IEnumerable<ReferenceVocabulary> ModuleReferences => Modules.Select(m => m.References);

    public bool Matches(RepoScan scan)
        => scan.Any("composer.json") || scan.Any("*.php") || scan.Any("*.info.yml") || scan.Any("*.module");

    private static readonly string[] PhpExtensions = [".php", ".module", ".inc", ".install", ".theme"];
    private static readonly string[] ExtraIgnore = ["storage", "cache", "var", "public"];

    public StackReport Detect(RepoScan scan, IReadOnlyList<TypeShape> types,
        IReadOnlyList<CallFact> callSites, ConfigFindings config, bool deep)
    {
        // Preferred path: AST handed in (types/calls from the parse pass — no re-walk),
        // scoped to PHP files so a .csproj's C# shapes don't leak into the PHP detector.
        IReadOnlyList<ScannedFile> phpFiles = deep
            ? SourceWalk.Read(scan.Root, PhpExtensions, ExtraIgnore, 2500, 8)
            : [];
        // Only `.php` paths pass, so parsed shapes from `.module`, `.inc`, `.install` or `.theme`
        // files are not handed to modules, even though deep mode reads those files.
        var phpTypes = types.Where(t => t.FilePath.EndsWith(".php", StringComparison.OrdinalIgnoreCase)).ToList();
        var phpCalls = callSites.Where(c => c.FilePath.EndsWith(".php", StringComparison.OrdinalIgnoreCase)).ToList();
        var ctx = new PhpContext(scan, phpFiles, ManifestParser.Composer(scan).MatchText, deep, phpTypes, phpCalls);
        var r = new PhpModuleResult();
        var dispatched = new HashSet<string>(StringComparer.Ordinal);
        foreach (IPhpModule module in Modules)
        {
            if (module.Matches(ctx))
            {
                module.Contribute(ctx, r);
                // Markers are added only for modules that matched; the ordinal set drops repeats
                // across modules.
                dispatched.UnionWith(module.DispatchedMarkers);
            }
        }
        StackShared.FoldConfig(r.Surfaces, config);
        // This is the same collector as r.Surfaces, so the CMS and count surfaces added below land
        // in the returned report.
        var surfaces = r.Surfaces;
        // Keeps the first entity per name in module order; if Laravel and Doctrine both report
        // "User", the Laravel one survives.
        var entities = r.Entities.GroupBy(e => e.Name).Select(g => g.First()).ToList();
        var entryPoints = new List<EntryPoint>();
        CmsArtifact? cms = null;
        if (deep)
        {
            CmsReport cmsReport = CmsAnalyzer.Analyze(scan, phpFiles);
            if (cmsReport.Found)
            {
                cms = new CmsArtifact(cmsReport.Cms, cmsReport.Role);
                foreach (string f in cmsReport.Frameworks) { surfaces.Framework(f); }
                surfaces.Framework(cmsReport.Label);
                entryPoints.AddRange(cmsReport.EntryPoints);
                // CMS themes/modules are the project's own templated UI.
                surfaces.Add(ProjectSurface.WebUi, Confidence.High, cmsReport.Label ?? "");
            }
            // Endpoint, consumption and entity surfaces are added only in deep mode. Evidence
            // reads "1 exposed endpoint" or "3 exposed endpoints".
            if (r.Endpoints.Count > 0)
            {
                surfaces.Add(ProjectSurface.ApiServer, Confidence.High,
                    $"{r.Endpoints.Count} exposed endpoint{Plural(r.Endpoints.Count)}");
            }
            // Consumption (Guzzle) is ApiClient, not a served API.
            if (r.Consumed.Count > 0)
            {
                surfaces.Add(ProjectSurface.ApiClient, Confidence.High,
                    $"{r.Consumed.Count} consumed endpoint{Plural(r.Consumed.Count)} (guzzle)");
            }
            if (entities.Count > 0)
            {
                surfaces.Add(ProjectSurface.Database, Confidence.High,
                    $"{entities.Count} ORM entit{(entities.Count == 1 ? "y" : "ies")}");
            }
        }
        // Falls back to the single name "PHP" when no module or CMS named a framework.
        var frameworks = surfaces.Frameworks.Count > 0 ? surfaces.Frameworks : ["PHP"];
        return new StackReport("PHP", frameworks, surfaces.Surfaces, surfaces.Evidence, r.Endpoints, r.Consumed)
        {
            Middleware = r.Middleware,
            Entities = entities,
            EntryPoints = entryPoints,
            Cms = cms,
            Technologies = surfaces.Technologies,
            DispatchedMarkers = dispatched.ToArray(),
        };
    }

    private static string Plural(int n) => n == 1 ? "" : "s";

    /// <summary>
    /// Order matters: it decides dispatch order and which duplicate entity wins, with
    /// GenericPhpModule last.
    /// </summary>
    private static readonly IPhpModule[] Modules =
    [
        new LaravelModule(),
        new SymfonyModule(),
        new DoctrineModule(),
        new SlimModule(),
        new CodeIgniterModule(),
        new GenericPhpModule(),
    ];
}

/// <summary>Shared "class X extends Queue / #[AsCommand]" detection over the whole-project
/// <see cref="TypeShape"/> list — read for both the job and the command rows.</summary>
internal static class PhpWorkers
{
    public static void Detect(PhpContext ctx, PhpModuleResult r, Vocabulary vocabulary)
    {
        // Without parsed types there is nothing to count, so no Jobs or Cli surface is added.
        if (ctx.Types.Count == 0) { return; }
        int jobs = Count(ctx.Types, vocabulary.JobBases, vocabulary.JobAttributes);
        // A type can count as both a job and a command if it carries names from both lists.
        if (jobs > 0) { r.Surfaces.Add(ProjectSurface.Jobs, Confidence.High, $"{jobs} queued class(es)"); }
        int commands = Count(ctx.Types, vocabulary.CommandBases, vocabulary.CommandAttributes);
        if (commands > 0) { r.Surfaces.Add(ProjectSurface.Cli, Confidence.High, $"{commands} console command(s)"); }
    }

    private static int Count(IReadOnlyList<TypeShape> types, IReadOnlyList<string> bases, IReadOnlyList<string> attributes)
    {
        // A module with neither names gives 0 without building sets.
        if (bases.Count == 0 && attributes.Count == 0) { return 0; }
        var baseSet = new HashSet<string>(bases, StringComparer.OrdinalIgnoreCase);
        var attrSet = new HashSet<string>(attributes, StringComparer.OrdinalIgnoreCase);
        // Matching ignores case and namespace, and a type whose base and attribute both match is
        // counted once.
        return types.Count(t =>
            t.BaseTypes.Any(b => baseSet.Contains(Simple(b))) ||
            t.Annotations.Any(a => attrSet.Contains(Simple(a))));
    }

    private static string Simple(string written)
    {
        // Keeps text after the last backslash: `App\Jobs\Base` gives "Base", `\Command` gives
        // "Command", and a name without a backslash is returned whole.
        int cut = written.LastIndexOf('\\');
        return cut < 0 ? written : written[(cut + 1)..];
    }

    internal sealed record Vocabulary
    {
        public IReadOnlyList<string> JobBases { get; init; } = [];
        public IReadOnlyList<string> JobAttributes { get; init; } = [];
        public IReadOnlyList<string> CommandBases { get; init; } = [];
        public IReadOnlyList<string> CommandAttributes { get; init; } = [];
    }
}
