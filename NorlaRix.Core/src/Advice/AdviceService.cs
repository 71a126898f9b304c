using NorlaRix.Core.Abstractions;
using NorlaRix.Core.CallGraph;
using NorlaRix.Core.Common;
using NorlaRix.Core.DeadCode;
using NorlaRix.Core.Files;
using NorlaRix.Core.Git;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.Advice;

/// <summary>
/// Reads what the index already holds and says what it found.
///
/// The catalogue is short on purpose: a check is in only when its evidence is (almost)
/// never present in legitimate use, which is why 'there are no tests' and 'two files
/// change together with no connection between them' are measured against this index
/// and floored, rather than reported as bare facts.
/// </summary>
public sealed class AdviceService : IAdviceService
{
    private readonly IGitService _git;

    public AdviceService(IGitService git)
    {
        _git = git;
    }

    // Thresholds a check must clear before it speaks. What counts as 'too many' depends
    // on the project, and an absolute number fires on every small repository and on none
    // that large.
    private const int TestsFloorFiles = 20;            // below this, 'no test files' proves nothing
    private const double CommitsWithoutTestsShare = 0.6; // of substantial source commits
    private const int CommitsWithoutTestsFloor = 10;   // below this, a share is noise
    private const int ChurnFloor = 5;                  // minimum times a file changes before it is "churn"
    private const double ChurnMultiple = 3;            // ...and how many times the average change count it needs to exceed
    private const int CouplingDegree = 60;             // % of the rarer file's changes that were shared
    private const int CouplingShared = 5;              // minimum shared commits — two changes is a coincidence
    private const int LongFunctionFloor = 80;          // lines a function must span before it is reported
    private const double LongFunctionMultiple = 10;    // ...and how many times the codebase's own median it must be
    private const double DominantFileShare = 0.35;     // one file holding 35% of all code is the finding
    private const int DominantFileFloorFiles = 5;      // below this, with this little code, 35% is nothing
    private const double FlatStructureShare = 0.6;     // of a project's files sitting directly in one folder
    private const int FlatStructureFloorFiles = 20;    // below this, a small project is legitimately flat

    // A commit touching more source files than this is a rename, a reformat, a version
    // bump across the whole tree, or content that is not really ours — and it shows up as
    // "means changed together with everything", which is true and says nothing about any
    // file in particular. Stated on the report too, so the exclusion is visible rather
    // than something to discover.
    private const int MaxFilesPerCommit = 30;

    /// <summary>
    /// The checks, run in this fixed order.
    /// </summary>
    private IReadOnlyList<(string Id, Func<Facts, Result> Run)> Checks => new (string Id, Func<Facts, Result> Run)[]
    {
        ("security.secret-file-tracked", TrackedSecretFiles),

        ("tests.none", NoTests),
        ("tests.commits-without-tests", CommitsWithoutTests),

        ("arch.hotspots", Hotspots),
        ("arch.hidden-coupling", HiddenCoupling),
        ("arch.isolated", IsolatedFiles),
        ("arch.component-calls-api", ComponentCallsApi),
        ("arch.controller-hits-database", ControllerHitsDatabase),

        ("maint.long-functions", LongFunctions),
        ("maint.dead-code", DeadCodeFindings),

        ("found.ui-writes-to-database", UiWritesToDatabase),
        ("found.one-file-holds-everything", OneFileHoldsEverything),
        ("found.flat-structure", FlatStructure),
    };

    public AdviceReport Analyze(AdviceContext context)
    {
        // Facts is built before the try around each check, so a failure while reading the store or
        // asking git escapes Analyze instead of becoming a skipped check.
        var facts = new Facts(context, _git);

        var findings = new List<AdviceFinding>();
        var passed = new List<string>();
        var skipped = new List<AdviceSkip>();

        foreach (var (id, run) in Checks)
        {
            Result result;
            try
            {
                result = run(facts);
            }
            catch (Exception ex)
            {
                // One check that trips on an unusual shape of data must not take the
                // others with it — and must not present as 'your project is
                // fine', which is what 'returned zero findings' would say.
                result = Result.Skip($"this check failed to run ({ex.GetType().Name})");
            }

            if (result.SkipReason is { } why)
            {
                skipped.Add(new AdviceSkip(id, why));
                continue;
            }

            if (result.Finding is not { } finding)
            {
                passed.Add(id);
                continue;
            }

            // A finding dismissed in full counts as passed.
            if (Silence(finding, context.Dismissals) is { } kept)
            {
                findings.Add(kept);
            }
            else
            {
                passed.Add(id);
            }
        }

        // By priority, then by id — so two runs order the same.
        findings.Sort((a, b) =>
        {
            // AdviceCatalog.Find is called with every finding's id, so each id in the Checks list
            // must also be in the catalogue or sorting fails for the whole report.
            var byPriority = AdviceCatalog.Find(a.CheckId).Priority.CompareTo(AdviceCatalog.Find(b.CheckId).Priority);
            return byPriority != 0 ? byPriority : string.CompareOrdinal(a.CheckId, b.CheckId);
        });

        return new AdviceReport(
            findings,
            passed,
            skipped,
            context.Dismissals.Items,
            facts.Scope());
    }

    /// <summary>
    /// Applies the user's dismissals to one finding. A dismissal of the check itself
    /// silences the whole finding; a dismissal of a file removes that file's evidence,
    /// and a finding left with no evidence is silenced too.
    /// </summary>
    private static AdviceFinding? Silence(AdviceFinding finding, AdviceDismissals dismissals)
    {
        // With nothing dismissed every finding passes through unchanged, skipping the per-evidence
        // scan.
        if (dismissals.IsEmpty)
        {
            return finding;
        }

        // A null file asks whether the check itself is dismissed, as opposed to one file within
        // it.
        if (dismissals.Silences(finding.CheckId, null))
        {
            return null;
        }

        var kept = finding.Evidence
            .Where(e => !dismissals.Silences(finding.CheckId, e.File))
            .ToList();

        if (kept.Count == 0)
        {
            return null;
        }

        // Returning the original instance keeps its Count and hidden-item total untouched when no
        // dismissal matched any of its files.
        if (kept.Count == finding.Evidence.Count)
        {
            return finding;
        }

        // Count is reduced only by the evidence actually removed; items beyond the shown twenty
        // cannot be matched against dismissals, so they stay in Count.
        var dismissed = finding.Evidence.Count - kept.Count;
        return finding with
        {
            Evidence = kept,
            Count = finding.Count - dismissed,
        };
    }

    private static readonly string[] SecretFilePathspecs =
    [
        "*.env", ".env", "**/.env", "**/*.env",
        "*.pem", "**/*.pem",
        "*.pfx", "**/*.pfx",
        "*.p12", "**/*.p12",
        "id_rsa", "**/id_rsa",
        "id_dsa", "**/id_dsa",
        "id_ecdsa", "**/id_ecdsa",
        "id_ed25519", "**/id_ed25519",
        "*.keystore", "**/*.keystore",
        "*.jks", "**/*.jks",
        "credentials.json", "**/credentials.json",
        "secrets.json", "**/secrets.json",
        "secrets.yml", "**/secrets.yml",
        "secrets.yaml", "**/secrets.yaml",
    ];

    // ------------------------------------------------------------------ checks

    /// <summary>
    /// A file with a credential's shape — an .env, a private key, a service-account dump —
    /// that git tracks. This is the one check here whose finding is a fact rather than a
    /// measurement: git either tracks the file or it does not, so there is no threshold.
    /// </summary>
    private Result TrackedSecretFiles(Facts f)
    {
        if (!f.Context.IsGitRepository)
        {
            return Result.Skip("this folder is not a git repository, so we cannot ask what is committed");
        }

        // Any marker inside the file name exempts it, so a name containing "test" or "dist"
        // anywhere is treated as a sample.
        var tracked = f.TrackedSecrets.Where(p => !LooksLikeSample(p)).ToList();

        if (tracked.Count == 0)
        {
            return Result.Clear;
        }

        return Result.Found(
            "security.secret-file-tracked",
            tracked.Count,
            tracked.Count == 1
                ? "1 credential-shaped file is committed to this repository"
                : $"{tracked.Count} credential-shaped files are committed to this repository",
            tracked.Select(p => new AdviceEvidence(
                p,
                null,
                0,
                $"tracked by git — `git log -- {p}` shows its history")));
    }

    /// <summary>
    /// `.env.example`, `credentials.example.json` and the like are meant to be committed —
    /// they *are* the documentation for which variables a project reads. Matching on the
    /// whole file name is what lets `.env.example` through while `credentials.env` (a real
    /// .env wearing a misleading name) still fires.
    /// </summary>
    private static readonly string[] SampleMarkers =
        ["example", "sample", "template", "dist", "default", "test", "spec"];

    private static bool LooksLikeSample(string path)
    {
        string name = Path.GetFileName(path);
        // Only the file name is checked, not the folder, so a real .env inside a folder named
        // "examples" still fires.
        return SampleMarkers.Any(m => name.Contains(m, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// No test file anywhere in the index.
    ///
    /// Floored, because under the floor the absence of tests is what an early project
    /// looks like.
    /// </summary>
    private static Result NoTests(Facts f)
    {
        // The floor counts source files only, with tests and config excluded, so 20 source files
        // is the least this check will judge.
        if (f.SourceFiles.Count < TestsFloorFiles)
        {
            return Result.Skip($"only {f.SourceFiles.Count} source files — too small for the absence of tests to mean much");
        }

        if (f.TestFilesList.Count > 0)
        {
            return Result.Clear;
        }

        var conventions = f.SourceFiles
            .Select(x => x.Language)
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(l => l, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return Result.Found(
            "tests.none",
            1,
            $"no test files among the {f.SourceFiles.Count} source files indexed here",
            new[]
            {
                new AdviceEvidence(
                    null,
                    null,
                    0,
                    "nothing matches the test-file naming conventions for " + string.Join(", ", conventions)),
            });
    }

    /// <summary>
    /// Of the commits that touched indexed source files (sweeps of more than
    /// <see cref="MaxFilesPerCommit"/> files excluded), how many touched no test file at all.
    /// The evidence names each such commit with its message and how many source files it
    /// changed.
    /// </summary>
    private static Result CommitsWithoutTests(Facts f)
    {
        if (f.Commits is null)
        {
            return Result.Skip("no commit history is available here");
        }

        var untested = new List<(GitCommit Commit, int SourceFiles)>();
        int substantial = 0;

        // Each commit is judged on its own; one that changes only tests counts neither as
        // substantial nor as untested.
        foreach (var (commit, paths) in f.Commits)
        {
            if (paths.Count > MaxFilesPerCommit)
            {
                continue;
            }

            int source = 0, tests = 0;
            foreach (var p in paths)
            {
                // Paths outside the index are ignored, so a commit changing only unindexed files
                // is never asked the question.
                if (!f.IndexedGitPaths.Contains(p))
                {
                    continue;
                }

                if (TestFiles.IsTest(p))
                {
                    tests++;
                }
                else
                {
                    source++;
                }
            }

            if (source == 0)
            {
                continue;                                   // docs-only, config-only, not asking it the question
            }

            substantial++;
            if (tests == 0)
            {
                untested.Add((commit, source));
            }
        }

        // With 9 qualifying commits the check skips; at 10 or more, 6 untested out of 10 (60%) is
        // already enough to report, since the share comparison is inclusive.
        if (substantial < CommitsWithoutTestsFloor)
        {
            return Result.Skip($"only {substantial} recent commits touched source files — too few to read anything into");
        }

        var share = (double)untested.Count / substantial;
        if (share < CommitsWithoutTestsShare)
        {
            return Result.Clear;
        }

        return Result.Found(
            "tests.commits-without-tests",
            untested.Count,
            $"{untested.Count} of the last {substantial} commits that changed source code changed no " +
            $"test file ({Percent(share)}%)",
            untested
                .OrderByDescending(o => o.SourceFiles)
                .Select(o => new AdviceEvidence(
                    null,
                    o.Commit.ShortHash,
                    0,
                    $"{o.Commit.ShortHash} \"{Trim(o.Commit.Message, 60)}\" — {o.SourceFiles} source file(s), no test change")));
    }

    /// <summary>
    /// High fan-in because other files depend on it AND changed often. Either fact alone
    /// is noise — most utilities are moderately changed, and a quiet file with many
    /// importers is exactly what architecture is supposed to produce. The conjunction is
    /// what matters: a change to such a file is a risk every dependent carries.
    /// </summary>
    private static Result Hotspots(Facts f)
    {
        if (f.Context.FileGraph is null)
        {
            return Result.Skip("the project graph is not available");
        }

        if (f.Commits is null)
        {
            return Result.Skip("no commit history is available, so change frequency cannot be measured");
        }

        var pivots = FilePivotAnalyzer.LoadBearing(f.Context.FileGraph);
        if (pivots.Count == 0)
        {
            return Result.Clear;
        }

        var churn = f.Churn;
        // An empty map means every commit was a sweep or touched no indexed file, and then no file
        // can be called hot.
        if (churn.Count == 0)
        {
            return Result.Clear;
        }

        // Relative, because the right number of changes depends on how long the history
        // is and how busy the project is: 'changed 12 times' is noise in a decade of
        // commits and a sign of life in one month. Floor-ed below which it is never
        // relative — a file changed twice in a year is not hot whatever the average is.
        int cut = Math.Max(ChurnFloor, (int)Math.Ceiling(churn.Values.Average() * ChurnMultiple));

        var hot = pivots
            .Select(p => (Pivot: p, Churn: churn.GetValueOrDefault(f.ToGitPath(p.Path))))
            .Where(x => x.Churn >= cut)
            .OrderByDescending(x => x.Churn)
            .ThenByDescending(x => x.Pivot.Score)
            .ThenBy(x => x.Pivot.Path, StringComparer.Ordinal)
            .ToList();

        if (hot.Count == 0)
        {
            return Result.Clear;
        }

        return Result.Found(
            "arch.hotspots",
            hot.Count,
            $"{hot.Count} file(s) are both depended on by many others and changed often — " +
            $"more than {cut} times in the last {f.Commits.Count} commits",
            hot.Select(x => new AdviceEvidence(
                f.Relative(x.Pivot.Path),
                null,
                0,
                $"fan-in {x.Pivot.FanIn}, fan-out {x.Pivot.FanOut}; changed in {x.Churn} of the last {f.Commits.Count} commits")));
    }

    /// <summary>
    /// Two files that keep changing in the same commits while the code says nothing
    /// connects them: no dependency either way. Pairs the wiring map links are filtered
    /// out here, after ranking.
    ///
    /// Floored on shared commits, not just rate: 100% over two commits is a pair that
    /// happened to touch together twice, and that is exactly what the threshold is there
    /// to say nothing about.
    /// </summary>
    private static Result HiddenCoupling(Facts f)
    {
        if (f.Commits is null)
        {
            return Result.Skip("no commit history is available");
        }

        if (f.Context.FileGraph is null || f.Context.Wiring is null)
        {
            return Result.Skip("the file dependency graph is not available");
        }

        // Only nodes of kind File count, so pairs can involve only files the graph drew, not other
        // node kinds such as infra boundaries.
        var codePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in f.Context.FileGraph.Nodes)
        {
            if (node.Kind == "File" && !string.IsNullOrEmpty(node.File))
            {
                codePaths.Add(f.ToGitPath(node.File!));
            }
        }

        if (codePaths.Count == 0)
        {
            return Result.Clear;
        }

        // Pairs sharing at least CouplingShared commits, sweeps excluded; the degree
        // threshold is applied below.
        var report = ChangeCoupling.Rank(
            f.Commits, codePaths,
            minShared: CouplingShared, sweepThreshold: MaxFilesPerCommit);

        // The graph's linked pairs, by git-relative spellings on both sides so a root
        // prefix on the project cannot make a real link invisible.
        var linked = new HashSet<(string, string)>();
        foreach (var dep in f.Context.Wiring.Dependencies)
        {
            var a = f.ToGitPath(dep.From);
            var b = f.ToGitPath(dep.To);
            linked.Add(Pair(a, b));
        }

        var hidden = report.Pairs
            .Where(p => p.Degree >= CouplingDegree && !linked.Contains(Pair(p.A, p.B)))
            .ToList();

        if (hidden.Count == 0)
        {
            return Result.Clear;
        }

        return Result.Found(
            "arch.hidden-coupling",
            hidden.Count,
            $"{hidden.Count} pair(s) of files keep changing in the same commits while the code shows no " +
            "connection between them",
            hidden.Select(p => new AdviceEvidence(
                p.A,
                null,
                0,
                $"changed together in {p.SharedCommits} commits ({p.Degree}%) with {p.B}, " +
                "and the dependency graph draws no edge between them")));
    }

    /// <summary>
    /// A file nothing in the drawn graph connects to in either direction. Sometimes
    /// that is the truth (a script run directly, an entry nothing else references), so the
    /// evidence names every one rather than asserting which is the case for which.
    /// </summary>
    private static Result IsolatedFiles(Facts f)
    {
        if (f.Context.FileGraph is null)
        {
            return Result.Skip("the project graph is not available");
        }

        var connectivity = FilePivotAnalyzer.Connectivity(f.Context.FileGraph);

        // When the graph is capped, files left off it would look isolated, so no count is reported
        // at all.
        if (connectivity.Truncated)
        {
            return Result.Skip(
                $"the project graph is capped at {connectivity.CodeNodes} of {connectivity.TotalNodes} " +
                "files, and isolation measured among the best-connected ones would mean nothing");
        }

        if (connectivity.Isolated.Count == 0)
        {
            return Result.Clear;
        }

        return Result.Found(
            "arch.isolated",
            connectivity.Isolated.Count,
            $"{connectivity.Isolated.Count} of {connectivity.CodeNodes} files have no connection to any " +
            "other file, in either direction",
            connectivity.Isolated.Select(n => new AdviceEvidence(
                f.Relative(n.File ?? n.Id),
                null,
                0,
                "nothing in the drawn graph links this file either way")));
    }

    /// <summary>
    /// A callable spanning far more lines than the codebase's own callables in the same
    /// language. <b>Threshold: 80</b> lines, or ten times the language's median callable
    /// length, whichever is greater. Test files are left out.
    /// </summary>
    private static Result LongFunctions(Facts f)
    {
        var byLanguage = new Dictionary<string, List<CodeSymbol>>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in f.Symbols)
        {
            // Callables whose end line is not past their start line have no usable span and would
            // drag the median down, so they are left out.
            if (!SymbolKindRules.IsCallable(s.Kind) || s.EndLine <= s.StartLine)
            {
                continue;
            }

            if (TestFiles.IsTest(s.FilePath))
            {
                continue;
            }

            // Files with no recorded language are grouped together under "code", so they share one
            // median rather than each forming its own.
            var language = f.LanguageOf(s.FilePath);
            if (!byLanguage.TryGetValue(language, out var list))
            {
                byLanguage[language] = list = new List<CodeSymbol>();
            }

            list.Add(s);
        }

        if (byLanguage.Count == 0)
        {
            return Result.Skip("no callables with a usable line span are indexed here");
        }

        // Each basis is its own language's median, so one 200-line method among Go's
        // 15-line functions is reported against Go and not against the whole codebase,
        // where Java's and C#'s much longer methods would wipe it out.
        var flagged = new List<(CodeSymbol Symbol, int Lines, int Cutoff, string Basis)>();
        foreach (var (language, list) in byLanguage)
        {
            var spans = list.Select(s => s.EndLine - s.StartLine + 1).OrderBy(x => x).ToList();
            // For an even count this takes the upper of the two middle values; spans 10, 12, 20,
            // 30 give a median of 20 and a cutoff of max(80, 200) = 200.
            var median = spans[spans.Count / 2];
            // The floor keeps languages with short callables from flagging modest ones: a median
            // of 5 gives 50, so the cutoff becomes 80.
            var cutoff = Math.Max(LongFunctionFloor, (int)Math.Ceiling(median * LongFunctionMultiple));

            foreach (var s in list)
            {
                var lines = s.EndLine - s.StartLine + 1;
                if (lines >= cutoff)
                {
                    flagged.Add((s, lines, cutoff, language));
                }
            }
        }

        if (flagged.Count == 0)
        {
            return Result.Clear;
        }

        // Longest first, so the twenty shown are the worst ones.
        flagged.Sort((a, b) => b.Lines.CompareTo(a.Lines));

        return Result.Found(
            "maint.long-functions",
            flagged.Count,
            $"{flagged.Count} function(s) span far more lines than the rest of this codebase",
            flagged.Select(x => new AdviceEvidence(
                f.Relative(x.Symbol.FilePath),
                x.Symbol.Name,
                x.Symbol.StartLine,
                $"spans {x.Lines} lines (lines {x.Symbol.StartLine}–{x.Symbol.EndLine}); " +
                $"most {x.Basis} functions here are under {x.Cutoff}")));
    }

    private static Result DeadCodeFindings(Facts f)
    {
        var report = f.Context.DeadCode;
        if (report is null)
        {
            return Result.Skip("the dead-code analysis is not available");
        }

        if (report.Findings.Count == 0)
        {
            return Result.Clear;
        }

        return Result.Found(
            "maint.dead-code",
            report.Count,
            $"{report.Count} callable(s) are never referenced by name " +
            $"(of {report.AnalyzedCallableCount} examined; {report.ExcludedFileCount} test, generated " +
            "and config files were not looked at)",
            report.Findings.OrderBy(x => x.Confidence).Select(x => new AdviceEvidence(
                f.Relative(x.Symbol.FilePath),
                x.Symbol.Name,
                x.Symbol.StartLine,
                $"{x.Confidence.ToString().ToLowerInvariant()} confidence — {x.Reason}")));
    }

    // ------------------------------------------------ boundaries, by roles: direct edges only

    /// <summary>
    /// The two role-pair findings are the same check over different ends: a file whose
    /// role matches <paramref name="offender"/> with a direct edge to the boundary
    /// <paramref name="boundaryId"/>, found among the graph's edges. Skipped when the
    /// project has no layer in between, because then there is nothing being bypassed.
    /// </summary>
    private static Result ComponentCallsApi(Facts f) =>
        LayerSkipped(
            f, "arch.component-calls-api",
            boundaryId: "infra:externalapi",
            offender: r => r is SymbolRole.Component or SymbolRole.Template,
            layer: r => r is SymbolRole.Service or SymbolRole.Store,
            missingLayer: "this project has no service or store layer, so a screen calling an API directly is not skipping one",
            summary: n => $"{n} screen file(s) call an external API directly instead of going through a " +
                          "service or store",
            why: r => $"{r} file with its own HTTP client");

    private static Result ControllerHitsDatabase(Facts f) =>
        LayerSkipped(
            f, "arch.controller-hits-database",
            boundaryId: "infra:database",
            offender: r => r == SymbolRole.Controller,
            layer: r => r is SymbolRole.Service or SymbolRole.Repository,
            missingLayer: "this project has no repository or service layer, so a handler querying the database directly is not skipping one",
            summary: n => $"{n} request handler(s) talk to the database directly instead of going through a " +
                          "service or repository",
            why: r => $"{r} file with a direct database connection");

    private static Result LayerSkipped(
        Facts f,
        string checkId,
        string boundaryId,
        Func<SymbolRole, bool> offender,
        Func<SymbolRole, bool> layer,
        string missingLayer,
        Func<int, string> summary,
        Func<SymbolRole, string> why)
    {
        if (f.Context.FileGraph is null)
        {
            return Result.Skip("the project graph is not available");
        }

        var roles = f.Context.Roles;

        // The layer in the middle must *exist* before the bypass around it can mean
        // anything — 'a component that calls the API' is not a finding in a project that
        // has no service or store to call into.
        if (!roles.Entries.Any(e => layer(e.Value)))
        {
            return Result.Skip(missingLayer);
        }

        // ToDictionary throws when two nodes share an id; that surfaces as this check skipping,
        // not as a partial result.
        var byId = f.Context.FileGraph.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);

        var offenders = new List<RelNode>();
        var flagged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var edge in f.Context.FileGraph.Edges)
        {
            if (edge.Kind != RelationKind.Touches)
            {
                continue;
            }

            if (!string.Equals(edge.TargetId, boundaryId, StringComparison.Ordinal))
            {
                continue;
            }

            if (!byId.TryGetValue(edge.SourceId, out var source))
            {
                continue;
            }

            if (source.File is not { Length: > 0 })
            {
                continue;
            }

            if (!offender(roles.ForFile(source.File)))
            {
                continue;
            }

            // One file with several edges to the boundary is reported once.
            if (flagged.Add(source.File))
            {
                offenders.Add(source);
            }
        }

        if (offenders.Count == 0)
        {
            return Result.Clear;
        }

        return Result.Found(
            checkId,
            offenders.Count,
            summary(offenders.Count),
            offenders
                .OrderBy(n => n.Id, StringComparer.Ordinal)
                .Select(n => new AdviceEvidence(f.Relative(n.File!), null, 0, why(roles.ForFile(n.File!)))));
    }

    /// <summary>
    /// A file that renders the interface — a template, or a component outside a
    /// server-rendering framework — holding a direct database connection.
    /// </summary>
    private static Result UiWritesToDatabase(Facts f)
    {
        if (f.Context.FileGraph is null)
        {
            return Result.Skip("the project graph is not available");
        }

        // Server-rendering frameworks read data from their page files by design, so
        // their components are exempt.
        bool serverRenderingFramework = f.Context.Stack is { } stack &&
            stack.Frameworks.Any(fw => ServerRenderingFrameworks.Any(s => fw.Contains(s, StringComparison.OrdinalIgnoreCase)));

        var roles = f.Context.Roles;
        var offenders = new List<RelNode>();
        var flagged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var byId = f.Context.FileGraph.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);

        foreach (var edge in f.Context.FileGraph.Edges)
        {
            if (edge.Kind != RelationKind.Touches)
            {
                continue;
            }

            if (!string.Equals(edge.TargetId, "infra:database", StringComparison.Ordinal))
            {
                continue;
            }

            if (!byId.TryGetValue(edge.SourceId, out var source))
            {
                continue;
            }

            if (source.File is not { Length: > 0 })
            {
                continue;
            }

            var role = roles.ForFile(source.File);
            // Controllers and other roles are left to their own checks; only templates and,
            // outside server rendering, components count as interface here.
            var isUiFile = role == SymbolRole.Template ||
                (role == SymbolRole.Component && !serverRenderingFramework);
            if (!isUiFile)
            {
                continue;
            }

            if (flagged.Add(source.File))
            {
                offenders.Add(source);
            }
        }

        if (offenders.Count == 0)
        {
            return Result.Clear;
        }

        return Result.Found(
            "found.ui-writes-to-database",
            offenders.Count,
            $"{offenders.Count} file(s) that render the interface also talk to the database directly",
            offenders.OrderBy(n => n.Id, StringComparer.Ordinal)
                .Select(n => new AdviceEvidence(f.Relative(n.File!), null, 0, $"{roles.ForFile(n.File!)} file with a direct database connection")));
    }

    private static Result OneFileHoldsEverything(Facts f)
    {
        // A 2-file project's larger file is trivially most of the code, so this is
        // skipped under a floor rather than naming any file in a small project.
        if (f.SourceFiles.Count < DominantFileFloorFiles)
        {
            return Result.Skip($"only {f.SourceFiles.Count} source files — a small project is legitimately shaped this way");
        }

        // A file's extent is taken as the last line any of its declarations reaches.
        var byFile = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var symbol in f.Symbols)
        {
            if (TestFiles.IsTest(symbol.FilePath))
            {
                continue;
            }

            var prior = byFile.GetValueOrDefault(symbol.FilePath);
            // A file's extent is its furthest declaration end, so code after the last declaration
            // and files with no symbols add nothing to the total.
            byFile[symbol.FilePath] = Math.Max(prior, symbol.EndLine);
        }

        // Below this many files the rule is noise: nearly every small project has
        // some file holding most of its code. Guards against firing on what is
        // simply a small codebase with a reasonable single source file.
        const int minFiles = 5;
        if (byFile.Count < minFiles)
        {
            return Result.Clear;
        }

        int total = byFile.Values.Sum();
        if (total <= 0)
        {
            return Result.Clear;
        }

        // Ties on extent go to whichever entry the dictionary yields first, since no secondary
        // order is given.
        var largest = byFile.OrderByDescending(kv => kv.Value).First();
        // Ten files totalling 1,000 lines with the largest at 400 give 40%, over the 35% share, so
        // that file is named.
        var share = (double)largest.Value / total;
        if (share < DominantFileShare)
        {
            return Result.Clear;
        }

        return Result.Found(
            "found.one-file-holds-everything",
            1,
            $"one file accounts for about {Percent(share)}% of the code in this project",
            new[]
            {
                new AdviceEvidence(
                    f.Relative(largest.Key),
                    null,
                    0,
                    $"declarations span at least {largest.Value} lines, of roughly {total} across {byFile.Count} files")
            });
    }

    /// <summary>
    /// A large project whose source files nearly all sit directly in one folder — a common
    /// sign that nothing in the project has been organised into modules yet. Skipped on
    /// small projects, which are legitimately flat, and on a CMS theme, plugin or module,
    /// whose host dictates where its files go.
    /// </summary>
    private static Result FlatStructure(Facts f)
    {
        const int minFiles = FlatStructureFloorFiles;
        if (f.SourceFiles.Count < minFiles)
        {
            return Result.Skip($"only {f.SourceFiles.Count} source files — a small project is legitimately flat");
        }

        // Any detected CMS skips the check, whatever the project's size.
        if (f.Context.Stack?.Cms is not null)
        {
            return Result.Skip("this is a CMS theme, plugin or module, and the host dictates where its files go");
        }

        var byFolder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in f.SourceFiles)
        {
            string rel = f.Relative(file.FilePath);
            int slash = rel.LastIndexOf('/');
            // Files at the root fall under the empty folder name, which the summary shows as the
            // project root and the evidence gives no path for.
            string folder = slash < 0 ? string.Empty : rel.Substring(0, slash);

            byFolder[folder] = byFolder.GetValueOrDefault(folder) + 1;
        }

        // Ties between folders go to the ordinally first name, so two runs name the same folder.
        var largest = byFolder.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).First();
        // 14 of 20 files in one folder is 70%, over 60%, so the finding reports 14 as its count.
        var share = (double)largest.Value / f.SourceFiles.Count;
        if (share < FlatStructureShare)
        {
            return Result.Clear;
        }

        string where = largest.Key.Length == 0 ? "the project root" : largest.Key;

        return Result.Found(
            "found.flat-structure",
            largest.Value,
            $"{largest.Value} of {f.SourceFiles.Count} source files sit directly in {where}",
            new[]
            {
                new AdviceEvidence(
                    largest.Key.Length == 0 ? null : largest.Key,
                    null,
                    0,
                    $"holds about {Percent(share)}% of this project's source files, across {byFolder.Count} folder(s) in total")
            });
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>
    /// A share as a whole percentage.
    /// </summary>
    private static int Percent(double share) => (int)Math.Round(share * 100);

    /// <summary>
    /// Ordinal ordering makes the pair order independent of which side an edge or ranked pair
    /// listed first.
    /// </summary>
    private static (string A, string B) Pair(string a, string b) =>
        string.CompareOrdinal(a, b) <= 0 ? (a, b) : (b, a);

    private static string Trim(string text, int max)
    {
        var collapsed = text.Replace('\n', ' ').Replace('\r', ' ').Trim();
        // Cut to the limit, with trailing spaces dropped before the ellipsis; collapsed line
        // breaks keep a multi-line message on one evidence line.
        return collapsed.Length > max ? collapsed[..max].TrimEnd() + "…" : collapsed;
    }

    private readonly record struct Result(AdviceFinding? Finding, string? SkipReason)
    {
        /// <summary>
        /// Clear and Skip both leave Finding null; Analyze reads SkipReason first, so a skip is
        /// never mistaken for a pass.
        /// </summary>
        public static Result Clear => new(null, null);
        public static Result Skip(string reason) => new(null, reason);

        public static Result Found(string id, int count, string summary, IEnumerable<AdviceEvidence> evidence)
        {
            // Only the first twenty evidence items are kept; the rest appear only as a number,
            // which is why each check orders its evidence before calling Found.
            const int ShownMax = 20;
            var all = evidence.ToList();
            var shown = all.Take(ShownMax).ToList();
            return new Result(
                new AdviceFinding(id, count, summary, shown, Math.Max(0, count - shown.Count)),
                null);
        }
    }

    /// <summary>
    /// Everything the checks read, computed once.
    /// </summary>
    private sealed class Facts
    {
        private readonly Dictionary<string, string> _languageByFile;

        public Facts(AdviceContext context, IGitService git)
        {
            Context = context;

            Files = context.Store.GetFiles();
            Symbols = context.Store.AllSymbols();

            SourceFiles = Files.Where(x => !TestFiles.IsTest(x.FilePath) && !ConfigFiles.IsConfig(x.FilePath)).ToList();
            TestFilesList = Files.Where(x => TestFiles.IsTest(x.FilePath)).ToList();

            // Two indexed paths that differ only by letter case share one entry, taking the
            // language of the first one indexed.
            _languageByFile = Files
                .GroupBy(x => x.FilePath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Language, StringComparer.OrdinalIgnoreCase);
            // Commit paths come from git in its own spelling, so the indexed files are converted
            // the same way before any membership test; comparing raw index paths would miss every
            // file stored with '\' or as an absolute path.
            IndexedGitPaths = new HashSet<string>(Files.Select(x => ToGitPath(x.FilePath)), StringComparer.OrdinalIgnoreCase);

            Commits = context.CommitSets;
            var churn = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Churn = churn;

            if (Commits is not null)
            {
                foreach (var (_, paths) in Commits)
                {
                    // Whole-tree commits (mass rename, license header sweep, branding
                    // change) would make every file that was renamed look 'hot' — exactly
                    // the false positive the per-commit cap exists to prevent.
                    if (paths.Count > MaxFilesPerCommit)
                    {
                        // Sweeps is a get-only auto-property, so this increment is legal only
                        // inside the constructor; counting sweeps anywhere else would need a
                        // settable member.
                        Sweeps++;
                        continue;
                    }

                    foreach (var path in paths)
                    {
                        if (IndexedGitPaths.Contains(path))
                        {
                            churn[path] = churn.GetValueOrDefault(path) + 1;
                        }
                    }
                }
            }

            // Only the secret pathspecs are asked for, so git lists just the tracked files whose
            // names match a credential shape; outside a repository the list is empty and the check
            // itself skips before reading it.
            TrackedSecrets = context.IsGitRepository
                ? git.ListTrackedFiles(context.RepositoryPath, SecretFilePathspecs)
                : Array.Empty<string>();
        }

        public AdviceContext Context { get; }

        public IReadOnlyList<IndexedFile> Files { get; }
        public IReadOnlyList<CodeSymbol> Symbols { get; }

        public IReadOnlyList<IndexedFile> SourceFiles { get; }
        public IReadOnlyList<IndexedFile> TestFilesList { get; }

        /// <summary>Null when there is no commit history to read at all; an empty list when there is and it is empty.</summary>
        public IReadOnlyList<(GitCommit Commit, IReadOnlyList<string> Paths)>? Commits { get; }
        public IReadOnlyDictionary<string, int> Churn { get; }
        public HashSet<string> IndexedGitPaths { get; }

        public IReadOnlyList<string> TrackedSecrets { get; }

        public int Sweeps { get; }

        public string LanguageOf(string path) =>
            _languageByFile.TryGetValue(path, out var language) && !string.IsNullOrWhiteSpace(language)
                ? language
                : "code";

        public string ToGitPath(string path) =>
            // The shared definition, so an indexer that stored '\' still matches the
            // '/' paths the walker and git hand over.
            PathPolicy.ToGitPath(Relative(path));

        public string Relative(string path)
        {
            // Null or empty paths become empty, so graph nodes without a file still produce a
            // string.
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            try
            {
                // Paths that are not rooted are taken as already relative to the source path and
                // only have separators normalised.
                return Path.IsPathRooted(path)
                    ? Path.GetRelativePath(Context.SourcePath, path).Replace('\\', '/')
                    : path.Replace('\\', '/');
            }
            catch
            {
                return path.Replace('\\', '/');
            }
        }

        public AdviceScope Scope() => new()
        {
            Root = Context.SourcePath,
            IndexedFiles = Files.Count,
            SourceFiles = SourceFiles.Count,
            TestFiles = TestFilesList.Count,
            Callables = Symbols.Count(s => SymbolKindRules.IsCallable(s.Kind)),
            GraphNodes = Context.FileGraph?.Nodes.Count ?? 0,
            GraphTotalNodes = Context.FileGraph?.TotalNodes ?? 0,
            GraphTruncated = Context.FileGraph?.Truncated ?? false,
            CommitsScanned = Commits?.Count ?? 0,
            CommitsSkippedAsSweeps = Sweeps,
            IndexedAtUtc = Files.Count == 0 ? null : Files.Max(x => x.LastIndexedUtc),
        };
    }

    private static readonly string[] ServerRenderingFrameworks =
    [
        "Next", "Nuxt", "SvelteKit", "Remix", "Astro", "Blazor",
    ];
}
