/*
 * Builds a read-only overview of one project from an indexed ProjectOverview plus optional stack,
 * CMS and git inputs. All derivation happens once in the constructor, so the bound properties are
 * plain values. The constructor resolves the header text and brushes and reads the surface flags
 * from the stack report. It then hands off to BuildCms and BuildGit, which fill their private-set
 * properties and leave the empty-string and transparent-brush defaults in place when their input
 * is null. Metric tiles, up to eight language rows and the call-graph stats are built along the
 * way, and nothing is recomputed after construction.
 */
using System.Collections.Generic;
using Avalonia.Media;
using NorlaRix.Core.Stacks;
using NorlaRix.Core.Workspace;

namespace NorlaRix.Desktop.ViewModels;

/// <summary>
/// What the workspace knows before anything is picked: the single
/// project's headline numbers, its language mix, and — when the folder
/// is a git checkout — its history.
/// </summary>
public sealed class ProjectOverviewViewModel
{
    public ProjectOverviewViewModel(
        ProjectOverview o,
        string name,
        string path,
        string language,
        string framework,
        string repoRoot,
        CmsArtifact? cms = null,
        StackReport? stack = null,
        string? domainName = null)
    {
        DomainName = domainName;
        Name = name;
        Path = path;
        // The stack's language wins when it resolved; the passed-in
        // language is next, and the dominant indexed language is the
        // last fallback.
        var st = stack ?? StackReport.Empty;
        // Example: a stack with a blank Language, a passed-in language of "" and an overview whose
        // first language row is "C#" yields "C#". With no language rows at all, the header shows
        // an em dash.
        Language = !string.IsNullOrWhiteSpace(st.Language)
            ? st.Language
            : !string.IsNullOrWhiteSpace(language)
                ? language
                : o.Languages.Count > 0 ? o.Languages[0].Language : "—";
        // Framework is normalised to empty so bindings never see null, while HasFramework tests
        // the raw argument. A whitespace-only framework therefore keeps its text but reports
        // false.
        Framework = framework ?? string.Empty;
        HasFramework = !string.IsNullOrWhiteSpace(framework);
        // The header brushes follow the resolved Language rather than the argument, so the chip
        // colour matches the text shown. The soft brush uses alpha 38 of 255, about 15% opacity.
        var lc = LanguagePalette.ColorFor(Language);
        LanguageBrush = new SolidColorBrush(lc);
        LanguageSoftBrush = new SolidColorBrush(Color.FromArgb(38, lc.R, lc.G, lc.B));
        // The stack's framework list wins when it is non-empty. Otherwise the single Framework
        // string is used only when HasFramework is true, so an absent framework gives an empty
        // list rather than one entry holding an empty string.
        Frameworks = st.Frameworks.Count > 0
            ? st.Frameworks
            : HasFramework ? new[] { Framework } : System.Array.Empty<string>();
        // Each surface flag is tested on its own with HasFlag, so several surface badges can be
        // true at once. Without a stack, StackReport.Empty supplies the surfaces value.
        var s = st.Surfaces;
        HasDesktopUi = s.HasFlag(NorlaRix.Core.Models.ProjectSurface.DesktopUi);
        HasWebUi = s.HasFlag(NorlaRix.Core.Models.ProjectSurface.WebUi);
        HasApiServer = s.HasFlag(NorlaRix.Core.Models.ProjectSurface.ApiServer);
        HasApiClient = s.HasFlag(NorlaRix.Core.Models.ProjectSurface.ApiClient);
        HasDatabase = s.HasFlag(NorlaRix.Core.Models.ProjectSurface.Database);
        HasCli = s.HasFlag(NorlaRix.Core.Models.ProjectSurface.Cli);
        // With a null artifact BuildCms returns at once, so IsCms stays false and every CMS text
        // and brush keeps its initial value.
        BuildCms(cms);

        // Four tiles in a fixed order, with counts grouped by N0. Callables falls back to 0 when
        // the overview has no call stats, so that tile still renders a number.
        var metrics = new List<MetricTileViewModel>
        {
            new("fa-solid fa-folder-tree", o.Files.ToString("N0"), "Files", Color.Parse("#61AFEF")),
            new("fa-solid fa-tags", o.Symbols.ToString("N0"), "Symbols", Color.Parse("#C678DD")),
            new("fa-solid fa-arrow-right-arrow-left", o.References.ToString("N0"), "References", Color.Parse("#98C379")),
            new("fa-solid fa-diagram-next", (o.CallStats?.Callables ?? 0).ToString("N0"),
                "Callables", Color.Parse("#E5C07B")),
        };
        Metrics = metrics;

        // A long tail of micro-languages adds noise exactly where this
        // screen needs to communicate: take the top eight.
        Languages = [.. System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(o.Languages, 8), l => new LanguageStatRowViewModel(l))];

        // CallStats stays null without overview call stats. HasCallStats also requires HasData, so
        // a stats object with no data still reports false.
        var cs = o.CallStats;
        CallStats = cs is null ? null : new CallGraphStatsViewModel(cs, repoRoot);

        // Git is built last; a null summary marks the project untracked and leaves every git text
        // empty.
        BuildGit(o.Git);
    }

    // ---- Domain -------------------------------------------------------

    /// <summary>
    /// The domain the focused project belongs to, when one is known.
    /// </summary>
    public string? DomainName { get; }

    /// <summary>
    /// A whitespace-only domain name counts as absent.
    /// </summary>
    public bool HasDomainName => !string.IsNullOrWhiteSpace(DomainName);

    // ---- Header -------------------------------------------------------

    public string Name { get; }
    public string Path { get; }
    public string Language { get; }
    public string Framework { get; }
    public bool HasFramework { get; }
    public IBrush LanguageBrush { get; }
    public IBrush LanguageSoftBrush { get; }

    // ---- Shape --------------------------------------------------------

    public IReadOnlyList<string> Frameworks { get; }
    public bool HasDesktopUi { get; }
    public bool HasWebUi { get; }
    public bool HasApiServer { get; }
    public bool HasApiClient { get; }
    public bool HasDatabase { get; }
    public bool HasCli { get; }

    // ---- CMS content --------------------------------------------------

    /// <summary>
    /// True when the project was recognised as CMS content — a packaged
    /// component or a whole installation.
    /// </summary>
    public bool IsCms { get; private set; }

    /// <summary>True for a whole installation.</summary>
    public bool IsFullCmsApp { get; private set; }

    /// <summary>
    /// Kind text is "Full application" for an installation and the raw role otherwise. For a role
    /// of "Plugin" the hint reads "A plugin built for {Cms} — not a full {Cms} install.", with the
    /// role lowercased using the invariant culture.
    /// </summary>
    private void BuildCms(CmsArtifact? cms)
    {
        if (cms is null)
        {
            return;
        }

        IsCms = true;
        IsFullCmsApp = cms.IsFullApp;
        CmsLabel = cms.Label;
        CmsKindText = cms.IsFullApp
            ? "Full application"
            : cms.Role;
        // A component names the part and the system it belongs to; a
        // full install names the system once.
        CmsHint = cms.IsFullApp
            ? $"An entire {cms.Cms} installation."
            : $"A {cms.Role.ToLowerInvariant()} built for {cms.Cms} — not a full {cms.Cms} install.";

        // One accent per role so the badge reads at a glance.
        var (icon, color) = cms.Role switch
        {
            "App" or "Site" => ("fa-solid fa-globe", Color.Parse("#E5C07B")),
            "Plugin" => ("fa-solid fa-plug", Color.Parse("#98C379")),
            "Theme" or "Template" => ("fa-solid fa-palette", Color.Parse("#C678DD")),
            "Module" => ("fa-solid fa-puzzle-piece", Color.Parse("#61AFEF")),
            _ => ("fa-solid fa-cube", Color.Parse("#56B6C2")),
        };
        // The match on Role is exact and case-sensitive, so "plugin" or any unlisted role falls to
        // the cube icon and teal colour. This soft brush uses alpha 46, about 18%, slightly
        // stronger than the language wash.
        CmsIcon = icon;
        CmsBrush = new SolidColorBrush(color);
        CmsSoftBrush = new SolidColorBrush(Color.FromArgb(46, color.R, color.G, color.B));
    }

    /// <summary>
    /// These initial values are what a non-CMS project binds to, since BuildCms never assigns them
    /// when the artifact is null.
    /// </summary>
    public string CmsLabel { get; private set; } = string.Empty;
    public string CmsKindText { get; private set; } = string.Empty;
    public string CmsHint { get; private set; } = string.Empty;
    public string CmsIcon { get; private set; } = string.Empty;
    public IBrush CmsBrush { get; private set; } = Brushes.Transparent;
    public IBrush CmsSoftBrush { get; private set; } = Brushes.Transparent;

    // ---- Counts -------------------------------------------------------

    public IReadOnlyList<MetricTileViewModel> Metrics { get; }
    public IReadOnlyList<LanguageStatRowViewModel> Languages { get; }

    /// <summary>The call-graph counts, when the overview has them.</summary>
    public CallGraphStatsViewModel? CallStats { get; }

    public bool HasCallStats => CallStats is { HasData: true };

    // ---- Git ------------------------------------------------------------

    public bool GitTracked { get; private set; }
    public string Branch { get; private set; } = string.Empty;
    public bool HasBranch { get; private set; }
    public string LastMessage { get; private set; } = string.Empty;
    public string LastAuthor { get; private set; } = string.Empty;

    /// <summary>First letter of the last author — the large avatar glyph.</summary>
    public string LastInitial { get; private set; } = string.Empty;

    public string LastWhen { get; private set; } = string.Empty;
    public string FirstWhen { get; private set; } = string.Empty;
    public string FirstDate { get; private set; } = string.Empty;
    public bool HasFirst { get; private set; }
    public string CommitCountText { get; private set; } = string.Empty;
    public string ContributorsText { get; private set; } = string.Empty;
    public IReadOnlyList<Dialogs.GitCommitRow> RecentCommits { get; private set; } =
        System.Array.Empty<Dialogs.GitCommitRow>();

    /// <summary>
    /// Counts are made plural unless they are exactly 1. A CommitCount of 1 gives "1 commit" and
    /// 1234 gives "1,234 commits" under a comma-grouping culture. Contributors is printed without
    /// grouping.
    /// </summary>
    private void BuildGit(NorlaRix.Core.Git.GitRepoSummary? git)
    {
        if (git is null)
        {
            GitTracked = false;
            return;
        }

        GitTracked = true;
        Branch = git.Branch ?? string.Empty;
        // A missing branch becomes empty, and HasBranch then reports false.
        HasBranch = !string.IsNullOrEmpty(Branch);
        CommitCountText = $"{git.CommitCount:N0} commit{(git.CommitCount == 1 ? "" : "s")}";
        ContributorsText = $"{git.Contributors} contributor{(git.Contributors == 1 ? "" : "s")}";

        var last = git.Last;
        // With no last commit, the message, author, initial and relative time all stay empty.
        if (last is not null)
        {
            LastMessage = last.Message;
            LastAuthor = last.Author;
            // The initial is taken from the trimmed author, so leading spaces do not produce a
            // blank glyph. A blank or whitespace-only author shows "?".
            LastInitial = string.IsNullOrWhiteSpace(last.Author)
                ? "?"
                : last.Author.Trim().Substring(0, 1).ToUpperInvariant();
            LastWhen = Display.RelativeTime(last.Date);
        }

        // The first-commit date is optional. It is converted to local time before formatting, so
        // the printed calendar day is the one in the machine's time zone.
        if (git.FirstCommitDate is { } first)
        {
            HasFirst = true;
            FirstWhen = Display.RelativeTime(first);
            FirstDate = first.ToLocalTime().ToString("yyyy-MM-dd");
        }

        // One commit row is built for each entry of the summary's recent list, kept in the order
        // given.
        RecentCommits =
            [.. System.Linq.Enumerable.Select(git.Recent, c => new Dialogs.GitCommitRow(c))];
    }
}
