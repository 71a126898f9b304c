/*
 * Holds the fixed list of advice checks the app may show and indexes them by id for lookup. Each
 * check is built from an id constant, a category, a priority, a title, an action text, a caveat
 * text and an icon. Static initialisation runs in textual order: All is built first, then Index
 * copies it into the ordinal-keyed ById dictionary and throws on a repeated id, then Ids snapshots
 * the keys. Find and IsKnown answer every id query through ById, so any id not in All is unknown,
 * including each one listed in Rejected. Rejected and NotChecked are plain explanatory lists that
 * no lookup here consults.
 */
namespace NorlaRix.Core.Advice;

/// <summary>
/// Every check this app ships, kept in code, tested against the fixture trees.
///
/// <para>
/// A tip is what some advice claims; the check is what anything is allowed to show a user. The
/// distinction is the point of this class: <c>security.endpoints-no-auth</c> is a plausible tip and
/// a wrong check on every app that authenticates through the shared ASP.NET Core framework
/// (HANDOFF.md L430-446), because <c>ProjectSurface.Auth</c> is matched from package names that a
/// correctly built app may never install. A check that "worked" still had to be refused.
/// </para>
/// </summary>
public static class AdviceCatalog
{
    // Security
    public const string TrackedSecretFile = "security.secret-file-tracked";

    // Testing
    public const string NoTests = "tests.none";
    /// <summary>
    /// The prefix before the dot mirrors the category, but no code here reads it. The category that
    /// counts is the one passed explicitly to each entry in All, so renaming an id does not move a
    /// check to another category.
    /// </summary>
    public const string CommitsWithoutTests = "tests.commits-without-tests";

    // Architecture
    public const string Hotspots = "arch.hotspots";
    public const string HiddenCoupling = "arch.hidden-coupling";
    public const string IsolatedFiles = "arch.isolated";
    /// <summary>
    /// Each of these constants appears exactly once among the entries of All. Only All feeds the
    /// index, so a constant added here without a matching entry is unknown to Find and IsKnown.
    /// </summary>
    public const string ComponentCallsApi = "arch.component-calls-api";
    public const string ControllerHitsDatabase = "arch.controller-hits-database";

    // Maintainability
    public const string LongFunctions = "maint.long-functions";
    public const string DeadCode = "maint.dead-code";

    // Foundations — shape, never quality
    public const string UiWritesToDatabase = "found.ui-writes-to-database";
    public const string OneFileHoldsEverything = "found.one-file-holds-everything";
    /// <summary>
    /// There are thirteen id constants and thirteen entries in All. Keeping the two in step is by
    /// hand, since nothing checks that every constant has an entry.
    /// </summary>
    public const string FlatStructure = "found.flat-structure";

    /// <summary>
    /// Maps a category to an icon class name, and any value outside the five named cases falls to
    /// fa-circle-info. This is separate from the icon given as the last argument of each entry in
    /// All, so a check's own icon can differ from its category's. For example, TrackedSecretFile
    /// uses fa-key while Security maps to fa-shield-halved.
    /// </summary>
    public static string IconFor(AdviceCategory category) => category switch
    {
        AdviceCategory.Security => "fa-shield-halved",
        AdviceCategory.Testing => "fa-vial",
        AdviceCategory.Architecture => "fa-sitemap",
        AdviceCategory.Maintainability => "fa-screwdriver-wrench",
        AdviceCategory.Foundations => "fa-cubes",
        _ => "fa-circle-info"
    };

    /// <summary>
    /// A null id short-circuits to null before the dictionary is touched, since
    /// Dictionary.TryGetValue throws on a null key. Matching is ordinal and so case-sensitive:
    /// "tests.none" finds the NoTests check, while "Tests.None" returns null.
    /// </summary>
    public static AdviceCheck? Find(string? id) => id is not null && ById.TryGetValue(id, out var c) ? c : null;

    /// <summary>True only for an id this app ships — nothing else is something it may say.</summary>
    public static bool IsKnown(string? id) => Find(id) is not null;

    /// <summary>
    /// This initializer must stay above ById, because static initializers run top to bottom and
    /// Index enumerates All. If it were moved below, All would still be null when Index ran, and
    /// type initialisation would fail. The list order here is also the order any caller enumerating
    /// All sees.
    /// </summary>
    public static IReadOnlyList<AdviceCheck> All { get; } =
    [
        new(TrackedSecretFile, AdviceCategory.Security, AdvicePriority.High,
            "Credential files are committed to this repository",
            "Rotate these credentials, add the file to .gitignore, and scrub it from history — taking it out of the working tree does not take it out of the past.",
            "We match the file NAME, never its contents — we cannot tell a real credential from a sample or a template. Removing the file from the working tree does not remove it from history.",
            "fa-key"),

        new(NoTests, AdviceCategory.Testing, AdvicePriority.High,
            "This project has no tests",
            "Start with the paths where a silent mistake costs the most, not with the easiest file to write a test for.",
            "We recognise tests by each language's naming convention, and only inside the indexed folder. Tests in a sibling folder outside it, or named unconventionally, are invisible.",
            "fa-vial"),

        new(CommitsWithoutTests, AdviceCategory.Testing, AdvicePriority.Medium,
            "Recent changes arrived without any test change",
            "Add a test beside the next change you make here, rather than trying to backfill the ones already shipped.",
            "Bulk commits are excluded, but a refactor or a rename legitimately changes code without changing tests. Squashed merges hide a feature's tests inside one commit.",
            "fa-vials"),

        new(Hotspots, AdviceCategory.Architecture, AdvicePriority.High,
            "A few files carry the app and change constantly",
            "Cover these with tests before anything else, because everything else depends on them and they are the files that keep moving.",
            "Change frequency covers recent history only, and generated files are excluded. A route table or a composition root is a hotspot by construction and is not a defect.",
            "fa-fire"),

        new(HiddenCoupling, AdviceCategory.Architecture, AdvicePriority.Medium,
            "Some files always change together, for no reason the code shows",
            "Find out why each pair moves together — it is usually an unwritten rule somebody has to remember, so write it down or remove it.",
            "Co-commit is evidence, not proof: two files can travel together because they are coupled, or because one person tidied both. It is equally possible the connection is real and we failed to resolve it.",
            "fa-link"),

        new(IsolatedFiles, AdviceCategory.Architecture, AdvicePriority.Low,
            "Some files connect to nothing else",
            "Open each one and decide whether it is still used — a file nothing reaches is either an entry point or a leftover.",
            "Some are legitimately standalone — entry points, scripts, single-purpose utilities. Dynamic languages resolve fewer connections than typed ones, so they show more of these.",
            "fa-link-slash"),

        new(ComponentCallsApi, AdviceCategory.Architecture, AdvicePriority.Medium,
            "Screens call an API directly",
            "Put the HTTP calls behind a service, so a change to the API does not mean editing screens.",
            "We see that a screen reaches the network itself, not whether that is wrong — fetching its own data is a legitimate pattern for some components. This fires only where the project already has a service or store layer to skip.",
            "fa-cloud-arrow-down"),

        new(ControllerHitsDatabase, AdviceCategory.Architecture, AdvicePriority.Medium,
            "Request handlers query the database directly",
            "Move the queries into a service or repository, so the handler is left doing one job — checking what came in.",
            "We match a request handler that also touches a database driver; a thin read-only endpoint is sometimes written this way on purpose. This fires only where the project already has a service or repository layer to skip.",
            "fa-bolt"),

        new(LongFunctions, AdviceCategory.Maintainability, AdvicePriority.Medium,
            "A few functions are far longer than the rest",
            "Split the longest ones first, since they are where a change is most likely to go wrong unnoticed.",
            "Measured against this repository's own distribution, per language, and counted in lines spanned — including blanks and comments. Long is not automatically wrong.",
            "fa-ruler"),

        new(DeadCode, AdviceCategory.Maintainability, AdvicePriority.Low,
            "Code nothing seems to use",
            "Check each one, then delete what is genuinely unused — dead code still has to be read by everyone who passes it.",
            "Framework-dispatched code — commands, event handlers, reflection — can look unused. Each finding carries its own confidence in the Dead code view.",
            "fa-ghost"),

        new(UiWritesToDatabase, AdviceCategory.Foundations, AdvicePriority.High,
            "Your screens talk to the database directly",
            "Move the database calls into a service and have the screen call that instead, so a change to your data does not mean editing pages.",
            "Some frameworks render on the server and query from a page by design; where we detect one, this is not reported for its components.",
            "fa-database"),

        new(OneFileHoldsEverything, AdviceCategory.Foundations, AdvicePriority.Medium,
            "One file holds most of the application",
            "Pull the most self-contained piece out into its own file first and then repeat — splitting it all at once is how the attempt gets abandoned.",
            "Measured by the lines its declarations span, which is a lower bound on the file's real length. A single-file tool or script is legitimately shaped this way.",
            "fa-file-lines"),

        new(FlatStructure, AdviceCategory.Foundations, AdvicePriority.Medium,
            "Most of the code sits in one folder",
            "Group files by what they do — screens, services, data — before the folder gets big enough that nobody can find anything.",
            "We count files per directory and never what is in them. A single-purpose tool, a generated client, and a few frameworks that mandate a flat layout are all legitimately shaped this way.",
            "fa-folder-tree")
    ];

    /// <summary>
    /// Built once, because this is read in a loop. Construction is also where a duplicate id is
    /// caught — a literal with two of the same key compiles fine and then throws an unhelpful
    /// "element with the same key". The check runs at type initialisation, so a broken catalog
    /// fails the first test in the run rather than surfacing at an arbitrary moment in use.
    /// </summary>
    private static readonly Dictionary<string, AdviceCheck> ById = Index();

    /// <summary>
    /// Declared after ById for the same initialisation-order reason. ToList copies the keys once,
    /// so callers get the same thirteen ids as All rather than the dictionary's own key collection.
    /// </summary>
    public static IReadOnlyCollection<string> Ids { get; } = ById.Keys.ToList();

    /// <summary>
    /// Checks that were written, tested against the fixture trees, and still withheld — with the
    /// reason, so the decision survives the next reader and cannot quietly be undone.
    /// </summary>
    public static IReadOnlyList<(string Id, string Reason)> Rejected { get; } =
    [
        ("security.endpoints-no-auth",
            "ProjectSurface.Auth is set almost entirely by matching package names in a manifest. A correctly-authenticated ASP.NET Core app using the shared framework, a Django app using contrib.auth, or anything behind a gateway declares no such package — so the check would make a security accusation, wrongly, on very common stacks. One instance of that destroys the credibility of the whole tab."),
        ("security.endpoints-no-middleware",
            "Only about a dozen framework modules emit MiddlewareInfo at all. FastAPI, Flask, Ktor, Quarkus, Go, Rust and Ruby report an empty list BY CONSTRUCTION, so the check would measure our extractor coverage. Keeping it honest would need a capability whitelist kept in step with those modules by hand, with no mandatory slot to hang it on."),
        ("security.secrets-in-config",
            "ConfigAnalyzer captures the key name only, reads nine fixed filenames, and concatenates up to four matches — so Source is a GLOB and the finding cannot name the file it accuses. A .env containing DB_PASSWORD is correct practice, so it fires on healthy repositories. Replaced by security.secret-file-tracked, which asks git a question with a checkable answer."),
        ("tests.sparse",
            "A test-to-source ratio is a magic global number dressed as analysis: a Go repo with table-driven tests has few test files and a Jest repo has one per component. Unlike function spans, there is no repository-internal distribution to anchor it to — and the evidence list would have to name tests that do not exist."),
        ("arch.apps-entangled",
            "FileWiring.RefusedCrossApp is the list our OWN guard deleted, so a long one means either the container split is wrong or the guard is over-reaching — our adjudication either way. And ImportFold has already folded such roots into one app by the time advice runs, so there is nothing left to report."),
        ("found.no-manifest",
            "There is no manifest vocabulary this can reuse: RepoScan keeps its list of manifest names private and ManifestFactsReader keeps its own globs. Writing a third copy here is exactly the drift the module/catalog pattern exists to stop, and it would go stale the first time an ecosystem's manifest name changed in one of the other two. Expose one of those first."),
        ("maint.large-files",
            "IndexedFile.SymbolCount is not size: a 2,000-line file with one class and three methods scores 4, a small record file with 60 properties scores 60, and a .vue template scores 0. Calling that 'large' is a false claim in the check's own name. found.one-file-holds-everything asks the narrower question it can actually answer.")
    ];

    /// <summary>
    /// Topics the catalog makes no claim about, each paired with a lowercase phrase giving the
    /// reason. These entries carry no id, so they never pass through Find or IsKnown.
    /// </summary>
    public static IReadOnlyList<AdviceBlindSpot> NotChecked { get; } =
    [
        new("Dependency vulnerabilities and outdated packages",
            "this app reads no package versions and no vulnerability data."),
        new("Test coverage", "we count test files, which is not the same thing."),
        new("Performance", "nothing that reads source without running it can say anything true about it."),
        new("Correctness", "this looks at how the code is arranged, never at whether it does the right thing."),
        new("Whether authentication is present", "see the note in the source on why that check was refused.")
    ];

    /// <summary>
    /// Builds the lookup from All in a single pass. An exception thrown here escapes the static
    /// initialiser, so every later access to AdviceCatalog throws a TypeInitializationException
    /// wrapping it, not just the first.
    /// </summary>
    private static Dictionary<string, AdviceCheck> Index()
    {
        // Ordinal comparison keeps key matching culture-independent and case-sensitive, which fits
        // ids that are all written as fixed lowercase constants.
        var index = new Dictionary<string, AdviceCheck>(StringComparer.Ordinal);
        foreach (var check in All)
        {
            // TryAdd returns false instead of throwing on a repeated key, which lets the message
            // name the offending id. For example, two entries built with NoTests would throw
            // "Duplicate advice check id: tests.none".
            if (!index.TryAdd(check.Id, check)) throw new InvalidOperationException("Duplicate advice check id: " + check.Id);
        }

        return index;
    }
}
