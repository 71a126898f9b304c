/*
 * Exposes two git-backed tools, each of which turns JSON arguments into a JSON string. FileHistory
 * normalises the repository path, resolves each requested file through the session's store into a
 * repo-relative path, and asks the git service for the commits touching them. When two or more
 * distinct files remain, it also scans recent commit file sets and ranks co-change pairs with
 * ChangeCoupling. GitLog pairs a repository summary with the recent commit list, and reports a
 * non-repository through a null summary.
 */
using System.Text.Json.Nodes;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Git;
using NorlaRix.Mcp.Payloads;
using NorlaRix.Mcp.Protocol;
using NorlaRix.Mcp.Session;
using static NorlaRix.Mcp.Protocol.SchemaBuilder;

namespace NorlaRix.Mcp.Tools;

/// <summary>Git tools: file history and recent commits.</summary>
public sealed class GitTools(RepoSessionCache repos, IGitService git)
{
    private readonly RepoSessionCache _repos = repos;
    private readonly IGitService _git = git;

    /// <summary>
    /// The property is expression-bodied, so each read builds a fresh list that pairs every tool
    /// name, description and schema with its handler method.
    /// </summary>
    internal IReadOnlyList<ToolSpec> Tools =>
    [
        new("file_history",
            "The commits that changed a file, or a SET of files — newest first, each with the subset of the " +
            "requested files it touched. Given several files it also reports CHANGE COUPLING: which pairs keep " +
            "changing together, as a percentage. That is temporal coupling, the dependency the code itself never " +
            "states — two files with no call, no import and no shared type that always move together are coupled " +
            "through something invisible to static analysis. Ask before editing: 'what else usually changes with " +
            "this?'",
            Schema(new
            {
                path = RepoPath,
                files = Str("Repo-relative file paths, comma-separated. One file lists its commits; several add the coupling report."),
                limit = Int("Max commits to list (default 30, max 200)."),
                window = Int("Commits of history scanned for coupling (default 500). Older history is not examined.")
            }, ["path", "files"]),
            FileHistory),
        new("git_log",
            "Recent git commits for the repository (newest first) with author, date and message, plus a repo summary (first + last commit date, commit count, contributors, branch). Returns empty when not a git repository.",
            Schema(new { path = RepoPath, limit = Int("Max commits (default 20).") }, ["path"]),
            GitLog),
    ];

    // ------------------------------------------------------------------

    internal string FileHistory(JsonNode args)
    {
        // Both the store lookup and the later RepoRelative and git calls use this one absolute
        // root, so a relative and an absolute spelling of the same repository reach the same
        // store.
        var path = Path.GetFullPath(ToolArgs.ReqPath(args));
        var store = _repos.Store(path);
        // Several files, comma-separated — git matches every path given, so the per-file
        // context and the coupling queries below come out of one subprocess each.
        var raw = (args?["files"]?.GetValue<string>() ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        // Trimming and dropping empty entries means inputs such as "" or " , " reach this branch,
        // and the reply still says whether the path is a repository.
        if (raw.Count == 0)
            return ToolJson.Json(new { isRepository = _git.IsRepository(path), error = "No files given." });

        // Git names a path three different ways — as the filter, in its output, and in the
        // index — and they don't agree on separators or drive-letter case.
        var relative = raw.Select(f => SourceAccess.ResolveFilePath(store, f) ?? f)
                          .Select(f => SourceAccess.RepoRelative(path, f))
                          .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A non-repository still gets the normalised file list back, with an empty commit array
        // rather than an error.
        if (!_git.IsRepository(path))
            return ToolJson.Json(new { isRepository = false, files = relative, commits = Array.Empty<object>() });

        // The "limit" argument caps only the commit list; the coupling scan below has its own
        // "window" argument.
        var limit = ToolArgs.Limit(args, 30);
        var touching = _git.GetCommitsTouching(path, relative, limit);

        // One file has no co-file: its own commit list is the answer and the coupling section
        // would just say "1 file on file 1" beside it. Several files need the scan.
        object? coupling = null;
        // The count is taken after the case-insensitive Distinct, so "src/A.cs" and "SRC/a.cs"
        // count as one file and get no coupling report.
        if (relative.Count > 1)
        {
            var window = ToolArgs.Limit(args, 500, "window");
            var scanned = _git.GetCommitFileSets(path, window: window);
            // windowFull is true when the scan returned at least as many commits as the window,
            // for example 500 of 500, so older history may exist unexamined. A scan of 120 with a
            // window of 500 gives false. minShared: 2 is passed so a pair needs at least two
            // shared commits.
            var report = ChangeCoupling.Rank(scanned, relative, minShared: 2,
                windowFull: scanned.Count >= window);
            coupling = new
            {
                couples = report.Pairs.Select(p => new
                {
                    a = p.A, b = p.B, sharedCommits = p.SharedCommits,
                    commitsA = p.CommitsA, commitsB = p.CommitsB, degree = p.Degree
                }),
                commitsScanned = report.CommitsScanned,
                commitsSkippedAsSweeps = report.CommitsSkippedAsSweeps,
                sweepThreshold = report.SweepThreshold,
                windowFull = report.WindowFull,
                note = "Degree is shared commits over the average of each file's commits, 0-100. " +
                       "Commits touching more than SweepThreshold files are ignored as sweeps — one " +
                       "formatting pass makes every file in it look coupled. Co-change is evidence, " +
                       "not proof: files can travel together because one person tidied both."
            };
        }

        // With a single file, coupling stays null and the reply holds only the commit list.
        return ToolJson.Json(new
        {
            isRepository = true,
            files = relative,
            matchesDirectory = false,   // kept for schema parity; a file IS what's asked for here
            commits = touching.Select(c => new
            {
                hash = c.Commit.Hash, shortHash = c.Commit.ShortHash, author = c.Commit.Author,
                date = c.Commit.Date, message = c.Commit.Message, touchedFiles = c.Files
            }),
            coupling
        });
    }

    internal string GitLog(JsonNode args)
    {
        var path = Path.GetFullPath(ToolArgs.ReqPath(args));
        var limit = ToolArgs.Limit(args, 20);
        // The summary call gets the limit capped at 20 while the commit list gets the full limit,
        // so a limit of 50 passes 20 here and 50 below.
        var summary = _git.GetRepoSummary(path, Math.Min(limit, 20));
        var commits = _git.GetRecentCommits(path, limit);
        // A null summary sets isRepository to false, and commitCount and contributors fall back to
        // 0.
        return ToolJson.Json(new
        {
            isRepository = summary is not null,
            branch = summary?.Branch,
            commitCount = summary?.CommitCount ?? 0,
            contributors = summary?.Contributors ?? 0,
            firstCommit = summary?.FirstCommitDate,
            commits = commits.Select(GitPayloads.CommitDto)
        });
    }
}
