/*
 * Runs the application identity, features and guidance services, built by AddDallazoSemantic on
 * top of TestHost's core services, against an agent command-line program. The successful path puts
 * the repository's stubs folder first on PATH; the failure paths replace IExecutableEnvironment
 * with OneFolder, which writes a one-line shell script whenever the agent is looked up. Results
 * are checked by loading ISemanticStore from a new provider, and a last test feeds FeatureParser
 * JSON directly.
 */
using Microsoft.Extensions.DependencyInjection;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Advice;
using NorlaRix.Core.Semantic;
using NorlaRix.Core.Stacks;
using NorlaRix.Semantic;
using NorlaRix.Semantic.Agents.Runtime;
using NorlaRix.Semantic.Processes;
using NorlaRix.Semantic.Tasks.AppFeatures;
using NorlaRix.Semantic.Tasks.AppGuidance;
using NorlaRix.Semantic.Tasks.AppIdentity;

namespace NorlaRix.Tests;

/// <summary>The three semantic services as <c>AddDallazoSemantic</c> registers them, asking an agent program.</summary>
public class SemanticTests
{
    /// <summary>The repository's stubs/ folder, whose <c>claude</c> stands in for Claude Code.</summary>
    internal static readonly string Stubs = FindStubs(AppContext.BaseDirectory);

    /// <summary>
    /// Walks up one parent folder per call until a stubs/claude file appears; nothing else stops
    /// the recursion.
    /// </summary>
    private static string FindStubs(string from) =>
        File.Exists(Path.Combine(from, "stubs", "claude")) ? Path.Combine(from, "stubs") : FindStubs(Path.GetDirectoryName(from)!);

    /// <summary>A Nuxt site with pages, an API route and two Prisma models: enough vocabulary to name.</summary>
    private static (string Root, StackReport Stack) Site()
    {
        var root = TestHost.Repo(new()
        {
            ["package.json"] = """{ "name": "site", "dependencies": { "nuxt": "^3.11.0", "@prisma/client": "^5.10.0" } }""",
            ["nuxt.config.ts"] = "export default defineNuxtConfig({});\n",
            ["pages/index.vue"] = "<template><h1>Home</h1></template>\n",
            ["pages/users/[id].vue"] = "<template><h1>User</h1></template>\n",
            ["server/api/users.get.ts"] = "export default defineEventHandler(() => []);\n",
            ["prisma/schema.prisma"] = "model User {\n  id Int @id\n  email String\n}\n\nmodel Post {\n  id Int @id\n}\n",
        });
        using var services = TestHost.Services();
        // Blocks on the deep analysis and returns the report before the using disposes the
        // services.
        return (root, services.GetRequiredService<IStackDetector>().AnalyzeDeepAsync(root).GetAwaiter().GetResult());
    }

    private static ServiceProvider Services(IExecutableEnvironment? environment = null, ProcessLimits? limits = null)
    {
        // The overrides are added after AddDallazoSemantic, and the Microsoft container resolves
        // the last registration of a service type, so these replace the defaults.
        var collection = TestHost.Collection().AddDallazoSemantic();
        if (environment is not null) collection.AddSingleton(environment);
        if (limits is not null) collection.AddSingleton(limits);
        return collection.BuildServiceProvider();
    }

    /// <summary>PATH, for executable lookup only, is one folder holding a <c>claude</c> shell script (or nothing).</summary>
    private sealed class OneFolder(string? script) : IExecutableEnvironment
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("norlarix-agent-").FullName;

        public string? FindOnPath(IReadOnlyList<string> names)
        {
            if (script is null) return null;
            var path = Path.Combine(_folder, names[0]);
            // The script is rewritten on every lookup, under the first name asked for, after a
            // /bin/sh shebang, and made executable for its owner.
            File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }

        public string HomeDirectory => _folder;

        public bool FileExists(string path) => File.Exists(path);
    }

    /// <summary>
    /// Two findings ranked 1 and 2, the second citing the API route file; the saved guidance order
    /// is checked against them.
    /// </summary>
    private static readonly AdviceReport Findings = AdviceReport.Empty with
    {
        Findings =
        [
            new AdviceFinding(AdviceCatalog.NoTests, 1, "no test files", [], 0),
            new AdviceFinding(AdviceCatalog.Hotspots, 2, "2 files change often", [new AdviceEvidence("server/api/users.get.ts", "", 1, "")], 0),
        ],
    };

    [Fact]
    public async Task IdentityFeaturesAndGuidanceAreAnsweredByTheAgentOnPathAndSaved()
    {
        // PATH is process-wide, so the stubs folder is prepended only when it is not already
        // first.
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(Stubs))
            Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        var (root, stack) = Site();
        using (var services = Services())
        {
            var identity = services.GetRequiredService<AppIdentityService>();
            Assert.True(identity.Provider.IsAvailable);
            Assert.Equal("Claude Code", identity.Provider.DisplayName);
            // Describe gives the command line the provider would run: the claude script found on
            // PATH followed by the -p --output-format json arguments.
            Assert.StartsWith(Path.Combine(Stubs, "claude") + " -p --output-format json", identity.Describe(root, stack));

            var named = await identity.RefreshAsync(root, stack);
            Assert.True(named.Changed, named.Failure + " " + named.Detail);
            Assert.Contains("User", named.Identity!.Name);
            Assert.False((await identity.RefreshAsync(root, stack)).Changed);   // fresh: nothing ran

            var features = await services.GetRequiredService<AppFeaturesService>().RefreshAsync(root, stack);
            Assert.True(features.Changed, features.Failure + " " + features.Detail);
            // Seed ids rebuilt from the same stack with FeatureSeedTable; every seed the returned
            // features cite must be one of them.
            var seeds = FeatureSeedTable.From(stack, DomainVocabularyReader.From(stack, null), null).Select(s => s.Id).ToHashSet();
            Assert.All(features.Features!.Definitions.SelectMany(d => d.SeedIds), id => Assert.Contains(id, seeds));
            Assert.False((await services.GetRequiredService<AppFeaturesService>().RefreshAsync(root, stack)).Changed);

            var guidance = await services.GetRequiredService<AppGuidanceService>().RefreshAsync(root, Findings, named.Identity.Name, "other");
            Assert.True(guidance.Changed, guidance.Failure + " " + guidance.Detail);
            Assert.False((await services.GetRequiredService<AppGuidanceService>().RefreshAsync(root, Findings, named.Identity.Name, "other")).Changed);
        }

        // A new provider over the same data folder shows the results were written out, not only
        // held in memory.
        using var reloaded = TestHost.Services();
        var saved = reloaded.GetRequiredService<ISemanticStore>().Load(root);
        Assert.Equal("claude", saved.App!.ProviderId);
        Assert.True(saved.Features!.HasFeatures);
        // Guidance keeps the findings in rank order, NoTests before Hotspots, with one note per
        // finding.
        Assert.Equal([AdviceCatalog.NoTests, AdviceCatalog.Hotspots], saved.Guidance!.Order);
        Assert.Equal(2, saved.Guidance.Notes.Count);
    }

    [Fact]
    public async Task NoAgentABadAnswerAFailedRunAndATimeoutAreReportedAndSaveNothing()
    {
        var (root, stack) = Site();
        async Task<IdentityOutcome> Ask(string? script, ProcessLimits? limits = null)
        {
            using var services = Services(new OneFolder(script), limits);
            return await services.GetRequiredService<AppIdentityService>().RefreshAsync(root, stack);
        }

        using (var services = Services(new OneFolder(null)))
            Assert.False(services.GetRequiredService<ISemanticProvider>().IsAvailable);
        Assert.Equal(SemanticFailure.NoAgent, (await Ask(null)).Failure);

        // A successful result whose text is prose rather than the expected answer counts as
        // unparseable.
        Assert.Equal(SemanticFailure.Unparseable, (await Ask("""echo '{"type":"result","is_error":false,"result":"The app manages users."}'""")).Failure);

        // An is_error result becomes AgentError, with the result text as the detail.
        var agentError = await Ask("""echo '{"type":"result","is_error":true,"result":"Credit balance is too low"}'""");
        Assert.Equal((SemanticFailure.AgentError, "Credit balance is too low"), (agentError.Failure, agentError.Detail));

        // A non-zero exit becomes NonZeroExit, with what the script wrote to stderr as the detail.
        var failed = await Ask("echo 'not logged in' >&2; exit 3");
        Assert.Equal((SemanticFailure.NonZeroExit, "not logged in"), (failed.Failure, failed.Detail));

        // A 300 ms limit against a 20 second sleep must end as TimedOut well inside 10 seconds, so
        // the process is stopped rather than waited out.
        var slow = await Ask("sleep 20", new ProcessLimits { Timeout = TimeSpan.FromMilliseconds(300) });
        Assert.Equal(SemanticFailure.TimedOut, slow.Failure);
        Assert.True(slow.Duration < TimeSpan.FromSeconds(10));

        using var reloaded = TestHost.Services();
        Assert.Null(reloaded.GetRequiredService<ISemanticStore>().Load(root).App);
    }

    [Fact]
    public void FeatureParserKeepsOnlyTheSeedsItWasHanded()
    {
        FeatureDefinition[]? Parse(string json) =>
            FeatureParser.Parse(json, ["entity:Order", "route:/orders"], "f", "claude", null, DateTimeOffset.UnixEpoch)?.Definitions.ToArray();

        // Of the first feature's seeds the exact match is kept, the lower-case variant adds
        // nothing and the trailing space on the route is dropped; the second feature cites only an
        // unknown seed and disappears, leaving one feature.
        var kept = Assert.Single(Parse("""{"features":[{"name":"Ordering","seeds":["entity:Order","entity:order","route:/orders "]},{"name":"Made up","seeds":["entity:Invoice"]}]}""")!);
        Assert.Equal(["entity:Order", "route:/orders"], kept.SeedIds);
        // An empty feature list parses to an empty result, but a list whose every feature is
        // dropped, or JSON with no features key, gives null.
        Assert.Empty(Parse("""{"features":[]}""")!);
        Assert.Null(Parse("""{"features":[{"name":"Made up","seeds":["entity:Invoice"]}]}"""));
        Assert.Null(Parse("""{"groups":[]}"""));
    }
}
