using System.Collections.Concurrent;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Stacks.CSharp;
using NorlaRix.Core.Stacks.Dart;
using NorlaRix.Core.Stacks.Config;
using NorlaRix.Core.Stacks.Containers;
using NorlaRix.Core.Stacks.Java;
using NorlaRix.Core.Stacks.Kotlin;
using NorlaRix.Core.Stacks.Php;
using NorlaRix.Core.Stacks.Node;
using NorlaRix.Core.Stacks.Python;
using NorlaRix.Core.Stacks.Scala;
using NorlaRix.Core.Stacks.Cms;

namespace NorlaRix.Core.Stacks;

public sealed class StackDetector : IStackDetector
{
    private readonly ICodeIndexService _index;
    private readonly ILanguageStackDetector[] _detectors;
    private readonly IConfigAnalyzer _config = new ConfigAnalyzer();

    // One shared deep pass per directory, so repeat analyses of the same directory pay one walk.
    private readonly ConcurrentDictionary<string, Lazy<Task<DeepPass>>> _deepCache =
        new(StringComparer.OrdinalIgnoreCase);

    public StackDetector(ICodeIndexService index)
    {
        _index = index;
        // The Generic fallback stays last.
        _detectors = new ILanguageStackDetector[]
        {
            new CSharpStackDetector(),
            new JavaStackDetector(),
            new NodeStackDetector(),
            new PhpStackDetector(),
            new PythonStackDetector(),
            new ScalaStackDetector(),
            new KotlinStackDetector(),
            new DartStackDetector(),
            new GenericStackDetector(),
        };
    }

    public StackReport Analyze(string directory)
    {
        // Fast path: no AST facts. The deep pass (AnalyzeDeepAsync) adds them.
        if (!Directory.Exists(directory))
        {
            return StackReport.Empty;
        }

        try
        {
            // The fast path builds a fresh scan on every call and uses no cache.
            return Run(new RepoScan(directory), AstFacts.Empty, deep: false);
        }
        catch
        {
            return StackReport.Empty;
        }
    }

    public async Task<StackReport> AnalyzeDeepAsync(
        string directory, CancellationToken cancellationToken = default)
    {
        // The deep pass is shared per directory, keyed case-insensitively, so a path that differs
        // only in case reuses the same cached walk.
        var pass = await DeepAsync(directory, cancellationToken).ConfigureAwait(false);
        return pass.Report;
    }

    public async Task<Containers.ContainerSet> AnalyzeContainersAsync(
        string directory, CancellationToken cancellationToken = default)
    {
        // Containers ride on the deep pass, so this reuses the same walk rather than scanning again.
        var pass = await DeepAsync(directory, cancellationToken).ConfigureAwait(false);
        return pass.Containers;
    }

    private Task<DeepPass> DeepAsync(string directory, CancellationToken cancellationToken)
    {
        var work = DeepTask(directory);
        // When the token can never fire, the shared task is returned directly and no WaitAsync
        // wrapper is allocated.
        if (!cancellationToken.CanBeCanceled)
        {
            return work;
        }

        // A caller cancellation detaches just THIS caller (the walk keeps running for
        // the cache and any concurrent callers).
        return work.WaitAsync(cancellationToken);
    }

    // Share one deep pass per directory. A faulted/cancelled Lazy is evicted, but only
    // if it's still the one cached - a racing caller must not yank a fresh task.
    private Task<DeepPass> DeepTask(string directory)
    {
        while (true)
        {
            // ExecutionAndPublication ensures that racing callers who get the same Lazy start only
            // one Task.Run per cached entry.
            var lazy = _deepCache.GetOrAdd(directory, dir => new Lazy<Task<DeepPass>>(
                () => Task.Run(() => Walk(dir), CancellationToken.None),
                LazyThreadSafetyMode.ExecutionAndPublication));

            var task = lazy.Value;
            // A task that is still running or already succeeded is handed out as is, so concurrent
            // callers share one walk.
            if (!task.IsFaulted && !task.IsCanceled)
            {
                return task;
            }

            // Removes the entry only if it still maps to this exact Lazy; the loop then retries,
            // so a failed walk is rebuilt instead of being served from the cache for good.
            _deepCache.TryRemove(KeyValuePair.Create(directory, lazy));
        }
    }

    // ONE shared heavy pass per directory: the AST facts and the repo walk - then the stack
    // detection (including the CMS artifact) and the container detection run on the SAME scan
    // and facts.
    private DeepPass Walk(string directory)
    {
        if (!Directory.Exists(directory))
        {
            // A missing directory produces a successful empty pass, which stays cached for that
            // key and is not retried.
            return new DeepPass(StackReport.Empty, Containers.ContainerSet.Empty);
        }

        // If AST fact collection throws, the pass continues with empty facts instead of aborting,
        // so stack and container detection still run on the scan alone.
        var facts = AstFacts.Empty;
        try
        {
            // Unknown owner (plain directory analysis): no language filter.
            facts = _index.CollectAstFacts(directory, null, CancellationToken.None);
        }
        catch { }

        RepoScan scan;
        // Without a scan there is nothing to detect, so both the report and the containers come
        // back empty.
        try { scan = new RepoScan(directory); }
        catch { return new DeepPass(StackReport.Empty, Containers.ContainerSet.Empty); }

        // Structural container detection shares the one repo walk (facts.Files).
        var containers = new ContainerDetector().Detect(directory, scan, facts.Files);

        StackReport report;
        try { report = Run(scan, facts, deep: true); }
        catch { report = StackReport.Empty; }

        return new DeepPass(
            report with
            {
                // A single-app repo needs no container listing - suppressed entirely.
                Containers = containers.IsMultiApp ? [.. containers.Real] : new List<Container>(),
            },
            containers);
    }

    // CMS brand+role ride the deep scan as one StackReport.Cms artifact. CMS is a domain tag,
    // not a language, so it isn't selected via PickPrimary - it's added here, only when
    // deep == true.
    private static StackReport WithCms(StackReport report, RepoScan scan, bool deep)
    {
        // Stops when this is not a deep pass, or when the primary detector already set a CMS
        // artifact, so that artifact is never overwritten.
        if (!deep || report.Cms != null)
        {
            return report;
        }

        // Only .php files are read for CMS analysis.
        var files = SourceWalk.Read(scan.Root, new[] { ".php" });
        var cms = NorlaRix.Core.Stacks.Cms.CmsAnalyzer.Analyze(scan, files);
        if (!cms.Found)
        {
            return report;
        }

        return report with { Cms = new NorlaRix.Core.Stacks.CmsArtifact(cms.Cms, cms.Role) };
    }

    // When several detectors match, the repo's ACTUAL source decides, not a fixed language
    // order. File counts come from one repo-wide walk. Ties keep `_detectors` order.
    private ILanguageStackDetector PickPrimary(List<ILanguageStackDetector> matched, RepoScan scan)
    {
        // With no match this returns null, and Run turns that into an empty report.
        if (matched.Count <= 1)
        {
            return matched.Count == 1 ? matched[0] : null;
        }

        // A detector with exclusive markers earns primary only with its OWN source present; a
        // stray build file or doc must not flip a repo to another stack.
        var real = matched.Where(d => d.ExclusiveMarkers.Any(scan.Any) && HasOwnSource(d, scan)).ToList();
        // Exactly one detector with both its exclusive markers and its own source settles the
        // choice without counting.
        if (real.Count == 1)
        {
            return real[0];
        }

        // When zero or several detectors pass the exclusive-marker check, every matched detector
        // stays in the running.
        var candidates = real.Count > 1 ? real : matched;

        // One walk for all the per-language tallies, so they are comparable.
        var deep = DeepLanguageCounts(scan.Root);

        // Definitional structure outranks mass: C#, Java and Kotlin candidates with their own
        // source win unless another candidate has strictly more source files.
        var definitional = candidates
            .Where(d => d is CSharpStackDetector or JavaStackDetector or KotlinStackDetector)
            .Where(d => HasOwnSource(d, scan)).ToList();
        if (definitional.Count > 0)
        {
            var best = definitional
                .OrderByDescending(d => LanguageSourceCount(d, scan, deep))
                .ThenBy(d => Array.IndexOf(_detectors, d)).First();
            var bestCount = LanguageSourceCount(best, scan, deep);
            // The best definitional candidate is compared against the largest non-definitional
            // count, and an empty set counts as 0. For example, 40 .cs files against 40 .ts files
            // keeps C#, but 40 against 41 hands the choice to the mass ranking below.
            var otherMax = candidates.Where(d => !definitional.Contains(d))
                .Select(d => LanguageSourceCount(d, scan, deep)).DefaultIfEmpty(0).Max();
            // A tie goes to the definitional candidate.
            if (bestCount >= otherMax)
            {
                return best;
            }
        }

        // Mass ranking: the most source files wins, and equal counts fall back to declaration
        // order in _detectors.
        return candidates
            .OrderByDescending(d => LanguageSourceCount(d, scan, deep))
            .ThenBy(d => Array.IndexOf(_detectors, d)).First();
    }

    // Every extension tallied by the repo-wide walk.
    private static readonly string[] AllCountedExtensions =
    [
        ".ts", ".tsx", ".js", ".jsx", ".mjs", ".cjs", ".cts", ".mts", ".vue", ".svelte",
        ".php", ".py", ".pyi", ".scala", ".sc", ".cs", ".java", ".kt", ".dart",
        ".go", ".rs", ".rb", ".cpp", ".cc", ".cxx", ".c", ".h", ".hpp", ".hxx",
    ];

    // Own-source spellings as RepoScan globs, used when the repo-wide walk found nothing.
    private static readonly string[] JsExtensions =
        ["*.ts", "*.tsx", "*.js", "*.jsx", "*.mjs", "*.cjs", "*.cts", "*.mts", "*.vue", "*.svelte"];

    private static readonly string[] GenericExtensions =
        ["*.go", "*.rs", "*.rb", "*.cpp", "*.cc", "*.cxx", "*.c", "*.h", "*.hpp", "*.hxx"];

    private static Dictionary<string, int> DeepLanguageCounts(string root)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Results are capped at 20000 files and a depth argument of 12. In very large repos the
        // tallies reflect only the files the walk reached.
        foreach (var file in SourceWalk.Files(root, AllCountedExtensions, null, 20000, 12))
        {
            var extension = Path.GetExtension(file);
            // Files without an extension are skipped, so no empty-string key enters the tally.
            if (extension.Length > 0)
            {
                counts[extension] = counts.GetValueOrDefault(extension) + 1;
            }
        }

        return counts;
    }

    private static int Tally(Dictionary<string, int> counts, params string[] extensions)
        => extensions.Sum(e => counts.GetValueOrDefault(e));

    // How much project SOURCE a detector owns: repo-wide extension tallies, falling back to
    // RepoScan globs for the scripting stacks when the walk counted nothing.
    private static int LanguageSourceCount(
        ILanguageStackDetector d, RepoScan scan, Dictionary<string, int> deep)
        => d switch
        {
            NodeStackDetector => deep.Count > 0
                ? Tally(deep, ".ts", ".tsx", ".js", ".jsx", ".mjs", ".cjs", ".cts", ".mts", ".vue", ".svelte")
                : scan.Count(JsExtensions),
            PhpStackDetector => deep.Count > 0 ? Tally(deep, ".php") : scan.Count(["*.php"]),
            PythonStackDetector => deep.Count > 0 ? Tally(deep, ".py", ".pyi") : scan.Count(["*.py", "*.pyi"]),
            ScalaStackDetector => deep.Count > 0 ? Tally(deep, ".scala", ".sc") : scan.Count(["*.scala", "*.sc"]),
            GenericStackDetector => deep.Count > 0
                ? Tally(deep, ".go", ".rs", ".rb", ".cpp", ".cc", ".cxx", ".c", ".h", ".hpp", ".hxx")
                : scan.Count(GenericExtensions),
            CSharpStackDetector => Tally(deep, ".cs"),
            JavaStackDetector => Tally(deep, ".java"),
            KotlinStackDetector => Tally(deep, ".kt"),
            DartStackDetector => Tally(deep, ".dart"),
            _ => int.MaxValue, // a TRUSTED composite owns everything
        };

    // A root earns primary with at least one file of its OWN language (this decides WHETHER), then
    // `LanguageSourceCount` decides WHICH root on how MUCH.
    private static bool HasOwnSource(ILanguageStackDetector d, RepoScan scan)
    {
        var own = OwnExtensions(d);
        // A null extension list skips the file check. Otherwise a walk capped at one file decides
        // presence, so the cost stays small.
        return own == null || SourceWalk.Files(scan.Root, own, null, 1, 12).Count > 0;
    }

    // The extensions a single-language primary is supposed to own. `null` means "trusted
    // composite, accept it unchecked" - this applies to any detector not listed here.
    private static string[] OwnExtensions(ILanguageStackDetector d) => d switch
    {
        CSharpStackDetector => [".cs"],
        JavaStackDetector => [".java"],
        KotlinStackDetector => [".kt"],
        ScalaStackDetector => [".scala", ".sc"],
        DartStackDetector => [".dart"],
        PhpStackDetector => [".php"],
        PythonStackDetector => [".py", ".pyi"],
        GenericStackDetector => [".go", ".rs", ".rb", ".cpp", ".cc", ".cxx", ".c", ".h", ".hpp", ".hxx"],
        _ => null,
    };

    private StackReport Run(RepoScan scan, AstFacts facts, bool deep)
    {
        try
        {
            ConfigFindings findings = _config.Analyze(scan);
            // Every detector is asked in order, and several may match. The Generic fallback stays
            // last so that ties in PickPrimary favour the specific stacks.
            var matched = _detectors.Where(d => d.Matches(scan)).ToList();
            var primary = PickPrimary(matched, scan);
            if (primary == null)
            {
                return StackReport.Empty;
            }

            // Detect receives the deep flag along with the facts, so the fast path runs on
            // AstFacts.Empty.
            return WithCms(primary.Detect(scan, facts.Types, facts.CallSites, findings, deep), scan, deep);
        }
        catch
        {
            return StackReport.Empty;
        }
    }

    private sealed record DeepPass(StackReport Report, ContainerSet Containers);
}
