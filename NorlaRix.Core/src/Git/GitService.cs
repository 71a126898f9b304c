using System.Diagnostics;

namespace NorlaRix.Core.Git;

/// <summary>A single commit.</summary>
public sealed record GitCommit
{
    /// <summary>
    /// Every member is required, so a commit can only be built with all five set in its
    /// initializer.
    /// </summary>
    public required string Hash { get; init; }
    public required string ShortHash { get; init; }
    public required string Author { get; init; }
    public required string Message { get; init; }
    public required DateTimeOffset Date { get; init; }
}

/// <summary>What a diff between two points amounts to.</summary>
public sealed record GitDiffStats(int FilesChanged, int Insertions, int Deletions, int BinaryFiles)
{
    /// <summary>An empty diff &#8212; nothing changed either way.</summary>
    public static readonly GitDiffStats Empty = new(0, 0, 0, 0);
    /// <summary>
    /// Binary files are left out, so a diff that counts only binary files but no changed files is
    /// still empty.
    /// </summary>
    public bool IsEmpty => FilesChanged == 0 && Insertions == 0 && Deletions == 0;
}

/// <summary>A repository's state, summarised: the newest commit, when the history began, how many commits there are, how many people wrote them, and the branch they're on.</summary>
public sealed record GitRepoSummary
{
    /// <summary>The newest commit.</summary>
    public GitCommit? Last { get; init; }

    /// <summary>When the oldest commit in the history was written. <c>null</c> when there are no commits.</summary>
    public DateTimeOffset? FirstCommitDate { get; init; }

    public int CommitCount { get; init; }
    public int Contributors { get; init; }
    public string? Branch { get; init; }

    /// <summary>The most recent commits, newest first.</summary>
    public IReadOnlyList<GitCommit> Recent { get; init; } = [];
}

/// <summary>
/// <see cref="Abstractions.IGitService"/> over the <c>git</c> command line on PATH: each member
/// runs one or two git processes in the repository and parses their output. A folder that is no
/// repository, or a machine without git, gives empty results rather than an exception.
/// </summary>
public sealed class GitService : Abstractions.IGitService
{
    // Unit and record separators keep commit fields apart whatever a message holds.
    private const string CommitFormat = "--format=%x1e%H%x1f%h%x1f%an%x1f%aI%x1f%s";

    private readonly Lazy<bool> _available = new(() => Run(null, "--version").Exit == 0);

    public bool IsAvailable => _available.Value;

    /// <summary>Where <see cref="AddWorktreeAsync"/> checks out <paramref name="hash"/> of <paramref name="repo"/>.</summary>
    public static string WorktreeRootFor(string repo, string hash) =>
        Path.Combine(Common.AppPaths.WorktreeRoot, $"{GitDiff.GitDiffService.RepoKey(repo)}-{GitDiff.GitDiffService.Short(hash)}");

    public bool IsRepository(string repositoryPath) =>
        Directory.Exists(repositoryPath) && Git(repositoryPath, "rev-parse", "--is-inside-work-tree").Out.Trim() == "true";

    public GitFileHistory GetFileHistory(string repositoryPath, string filePath, int recent = 5, string? reference = null)
    {
        var commits = Commits(Git(repositoryPath, ["log", CommitFormat, .. Ref(reference), "--", filePath]).Out);
        if (commits.Count == 0) return new GitFileHistory();
        return new GitFileHistory
        {
            Last = commits[0],
            FirstAddedDate = commits[^1].Date,
            CommitCount = commits.Count,
            AuthorCount = commits.Select(c => c.Author).Distinct(StringComparer.Ordinal).Count(),
            Recent = commits.Take(recent).ToList(),
        };
    }

    public IReadOnlyList<FileTouchingCommit> GetCommitsTouching(string repositoryPath, IReadOnlyList<string> files, int limit = 30) =>
        CommitsWithFiles(Git(repositoryPath, ["log", "-n", limit.ToString(), "--name-only", CommitFormat, "--", .. files]).Out)
            .Select(c => new FileTouchingCommit { Commit = c.Commit, Files = c.Files }).ToList();

    public IReadOnlyList<(GitCommit Commit, IReadOnlyList<string> Files)> GetCommitFileSets(string repositoryPath, int window = 500, string? reference = null) =>
        CommitsWithFiles(Git(repositoryPath, ["log", "-n", window.ToString(), "--name-only", CommitFormat, .. Ref(reference), "--"]).Out);

    public IReadOnlyList<string> ListTrackedFiles(string repositoryPath, IReadOnlyList<string> pathspecs) =>
        Git(repositoryPath, ["ls-files", "-z", "--", .. pathspecs]).Out.Split('\0', StringSplitOptions.RemoveEmptyEntries);

    public IReadOnlyList<GitCommit> GetRecentCommits(string repositoryPath, int limit = 30, string? reference = null) =>
        GetCommits(repositoryPath, reference, limit);

    public IReadOnlyList<GitBranch> GetBranches(string repositoryPath)
    {
        var branches = new List<GitBranch>();
        var refs = Git(repositoryPath, "for-each-ref", "--format=%(refname)%09%(objectname)%09%(HEAD)", "refs/heads", "refs/remotes").Out;
        foreach (var line in Lines(refs))
        {
            var parts = line.Split('\t');
            // A branch that is not checked out ends in a blank HEAD mark, which the trim removes.
            if (parts.Length < 2 || parts[0].EndsWith("/HEAD", StringComparison.Ordinal)) continue;
            var remote = parts[0].StartsWith("refs/remotes/", StringComparison.Ordinal);
            branches.Add(new GitBranch
            {
                Name = parts[0][(remote ? "refs/remotes/" : "refs/heads/").Length..],
                Tip = parts[1],
                IsCurrent = parts.Length > 2 && parts[2] == "*",
                IsRemote = remote,
            });
        }
        return branches;
    }

    public IReadOnlyList<GitCommit> GetCommits(string repositoryPath, string? reference = null, int limit = 50, int skip = 0) =>
        Commits(Git(repositoryPath, ["log", "-n", limit.ToString(), "--skip=" + skip, CommitFormat, .. Ref(reference), "--"]).Out);

    /// <summary>Checks <paramref name="commitHash"/> out, detached, at <see cref="WorktreeRootFor"/>; null when git refuses.</summary>
    public async Task<GitWorktree> AddWorktreeAsync(string repositoryPath, string commitHash, CancellationToken cancellationToken = default)
    {
        var path = WorktreeRootFor(repositoryPath, commitHash);
        return await Task.Run(() =>
        {
            // A leftover from an earlier run is released first, so the checkout is always fresh.
            if (Directory.Exists(path)) RemoveWorktree(repositoryPath, new GitWorktree(path, commitHash));
            Directory.CreateDirectory(Common.AppPaths.WorktreeRoot);
            cancellationToken.ThrowIfCancellationRequested();
            return Git(repositoryPath, "worktree", "add", "--detach", "--force", path, commitHash).Exit == 0
                ? new GitWorktree(path, commitHash)
                : null!;
        }, cancellationToken).ConfigureAwait(false);
    }

    public void RemoveWorktree(string repositoryPath, GitWorktree worktree)
    {
        Git(repositoryPath, "worktree", "remove", "--force", worktree.Path);
        try { if (Directory.Exists(worktree.Path)) Directory.Delete(worktree.Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        PruneWorktrees(repositoryPath);
    }

    public void PruneWorktrees(string repositoryPath) => Git(repositoryPath, "worktree", "prune");

    public string? ParentHash(string repositoryPath, string commitHash)
    {
        var r = Git(repositoryPath, "rev-parse", "--verify", "-q", commitHash + "^");
        return r.Exit == 0 ? r.Out.Trim() : null;
    }

    public IReadOnlyList<GitFileChange> GetChangedFiles(string repositoryPath, string fromHash, string toHash)
    {
        var fields = Git(repositoryPath, "diff", "--name-status", "-M", "-z", fromHash, toHash).Out.Split('\0');
        var changes = new List<GitFileChange>();
        for (var i = 0; i + 1 < fields.Length; i++)
        {
            var status = fields[i];
            if (status.Length == 0) continue;
            // A rename or copy names the old path, then the new one.
            if (status[0] is 'R' or 'C' && i + 2 < fields.Length)
            {
                changes.Add(status[0] == 'R'
                    ? new GitFileChange(GitFileChangeKind.Renamed, fields[i + 2], fields[i + 1])
                    : new GitFileChange(GitFileChangeKind.Added, fields[i + 2]));
                i += 2;
                continue;
            }
            var kind = status[0] switch { 'A' => GitFileChangeKind.Added, 'D' => GitFileChangeKind.Deleted, _ => GitFileChangeKind.Modified };
            changes.Add(new GitFileChange(kind, fields[++i]));
        }
        return changes;
    }

    public GitDiffStats GetDiffStats(string repositoryPath, string fromHash, string toHash)
    {
        int files = 0, insertions = 0, deletions = 0, binary = 0;
        foreach (var line in Lines(Git(repositoryPath, "diff", "--numstat", fromHash, toHash).Out))
        {
            var parts = line.Split('\t');
            if (parts.Length < 3) continue;
            files++;
            if (parts[0] == "-") { binary++; continue; }
            insertions += int.Parse(parts[0]);
            deletions += int.Parse(parts[1]);
        }
        return new GitDiffStats(files, insertions, deletions, binary);
    }

    public string? GetFileAtCommit(string repositoryPath, string commitHash, string relativePath)
    {
        var r = Git(repositoryPath, "show", $"{commitHash}:{relativePath.Replace('\\', '/')}");
        return r.Exit == 0 ? r.Out : null;
    }

    /// <summary>
    /// Merges the two revisions in memory (<c>git merge-tree --write-tree</c>, nothing checked
    /// out) and lists each conflicted file with its first conflict hunk; null when either
    /// revision is unknown.
    /// </summary>
    public GitMergeAnalysis? AnalyzeMerge(string repositoryPath, string ours, string theirs)
    {
        var mergeBase = Git(repositoryPath, "merge-base", ours, theirs);
        if (mergeBase.Exit > 1) return null;
        var merge = Git(repositoryPath, "merge-tree", "--write-tree", "--name-only", "--no-messages", ours, theirs);
        // Exit 1 is a merge with conflicts; anything else but 0 is a git that could not try.
        if (merge.Exit is not (0 or 1))
            return new GitMergeAnalysis { Ours = ours, Theirs = theirs, MergeBase = Trimmed(mergeBase.Out), Analyzed = false };

        var lines = Lines(merge.Out).ToList();
        var tree = lines.FirstOrDefault() ?? string.Empty;
        var conflicts = merge.Exit == 0 ? [] : lines.Skip(1).Distinct(StringComparer.Ordinal).Select(file => new GitConflict
        {
            FilePath = file,
            Hunk = FirstHunk(GetFileAtCommit(repositoryPath, tree, file)),
        }).ToList();
        return new GitMergeAnalysis { Ours = ours, Theirs = theirs, MergeBase = Trimmed(mergeBase.Out), Conflicts = conflicts };
    }

    public GitRepoSummary GetRepoSummary(string repositoryPath, int recent = 6, string? reference = null)
    {
        var all = Commits(Git(repositoryPath, ["log", CommitFormat, .. Ref(reference), "--"]).Out);
        var branch = reference ?? Trimmed(Git(repositoryPath, "rev-parse", "--abbrev-ref", "HEAD").Out);
        return new GitRepoSummary
        {
            Last = all.FirstOrDefault(),
            FirstCommitDate = all.Count > 0 ? all[^1].Date : null,
            CommitCount = all.Count,
            Contributors = all.Select(c => c.Author).Distinct(StringComparer.Ordinal).Count(),
            Branch = branch,
            Recent = all.Take(recent).ToList(),
        };
    }

    /// <summary>
    /// Clones <paramref name="url"/> (a remote URL or a local repository path) into
    /// <paramref name="destinationDirectory"/>, or the repository cache, under the repository's
    /// name; a folder that already holds that clone is updated instead. git never prompts: a
    /// remote that asks for credentials fails as <see cref="GitCloneFailure.NoStoredCredential"/>.
    /// </summary>
    public async Task<GitCloneResult> CloneAsync(string url, IProgress<GitCloneProgress>? progress = null,
        string? destinationDirectory = null, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!IsAvailable) return GitCloneResult.Fail(GitCloneFailure.GitUnavailable, subject: url);
            var remote = GitRemoteInfo.Parse(url);
            var local = remote is null && Directory.Exists(url);
            if (remote is null && !local) return GitCloneResult.Fail(GitCloneFailure.NotARepositoryUrl, subject: url);

            var name = remote?.Name ?? Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(url)));
            var target = Path.Combine(destinationDirectory ?? Common.AppPaths.RepoCacheRoot, name);
            if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
            {
                if (!IsRepository(target) || Trimmed(Git(target, "remote", "get-url", "origin").Out) != url)
                    return GitCloneResult.Fail(GitCloneFailure.DestinationNotEmpty, subject: target);
                progress?.Report(new GitCloneProgress(GitCloneStage.UpdatingExistingClone, remote?.Host, name));
                var pull = await RunAsync(target, ["pull", "--ff-only", "--progress"], progress, cancellationToken).ConfigureAwait(false);
                return pull.Exit == 0 ? GitCloneResult.Ok(target) : Failed(pull.Err, url, remote);
            }

            progress?.Report(new GitCloneProgress(GitCloneStage.Cloning, remote?.Host, name));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var clone = await RunAsync(null, ["clone", "--progress", url, target], progress, cancellationToken).ConfigureAwait(false);
            if (clone.Exit == 0) return GitCloneResult.Ok(target);
            // git removes a half-made clone itself, except when it is killed.
            if (cancellationToken.IsCancellationRequested && Directory.Exists(target)) Directory.Delete(target, true);
            return Failed(clone.Err, url, remote);
        }
        catch (OperationCanceledException)
        {
            return GitCloneResult.Fail(GitCloneFailure.Cancelled, subject: url);
        }
        catch (Exception ex)
        {
            return GitCloneResult.Fail(GitCloneFailure.Unexpected, ex.Message, url);
        }
    }

    /// <summary>A failed clone or update, named from git's stderr.</summary>
    private static GitCloneResult Failed(string stderr, string url, GitRemoteInfo? remote)
    {
        var detail = Lines(stderr).FirstOrDefault(l => l.StartsWith("fatal:", StringComparison.Ordinal)) ?? Lines(stderr).LastOrDefault();
        var needsAuth = stderr.Contains("Authentication failed", StringComparison.OrdinalIgnoreCase)
            || stderr.Contains("could not read Username", StringComparison.OrdinalIgnoreCase)
            || stderr.Contains("terminal prompts disabled", StringComparison.OrdinalIgnoreCase);
        if (!needsAuth) return GitCloneResult.Fail(GitCloneFailure.CloneFailed, detail, url);
        // Only credentials written into the URL were tried; no others are stored to retry with.
        var supplied = remote is { IsHttps: true } && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.UserInfo.Length > 0;
        return GitCloneResult.Fail(supplied ? GitCloneFailure.AuthFailed : GitCloneFailure.NoStoredCredential, detail, url);
    }

    /// <summary>The first <c>&lt;&lt;&lt;&lt;&lt;&lt;&lt;</c> … <c>&gt;&gt;&gt;&gt;&gt;&gt;&gt;</c> block of a merged file.</summary>
    private static string FirstHunk(string? merged)
    {
        if (merged is null) return string.Empty;
        var start = merged.IndexOf("<<<<<<<", StringComparison.Ordinal);
        if (start < 0) return string.Empty;
        var end = merged.IndexOf('\n', Math.Max(start, merged.IndexOf(">>>>>>>", start, StringComparison.Ordinal)));
        return end < 0 ? merged[start..] : merged[start..end];
    }

    private static string[] Ref(string? reference) => reference is null ? [] : [reference];

    private static string? Trimmed(string text) => text.Trim() is { Length: > 0 } t ? t : null;

    private static IEnumerable<string> Lines(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static List<GitCommit> Commits(string log) => CommitsWithFiles(log).Select(c => c.Commit).ToList();

    /// <summary>Parses <see cref="CommitFormat"/> records, each followed by the file names <c>--name-only</c> printed.</summary>
    private static List<(GitCommit Commit, IReadOnlyList<string> Files)> CommitsWithFiles(string log)
    {
        var result = new List<(GitCommit, IReadOnlyList<string>)>();
        foreach (var record in log.Split('\x1e', StringSplitOptions.RemoveEmptyEntries))
        {
            var lines = record.Split('\n');
            var f = lines[0].Split('\x1f');
            if (f.Length < 5) continue;
            var commit = new GitCommit { Hash = f[0], ShortHash = f[1], Author = f[2], Date = DateTimeOffset.Parse(f[3]), Message = f[4] };
            result.Add((commit, lines.Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0).ToList()));
        }
        return result;
    }

    private static (int Exit, string Out, string Err) Git(string repositoryPath, params string[] args) => Run(repositoryPath, args);

    /// <summary>Runs git to the end; exit -1 when git cannot be started at all.</summary>
    private static (int Exit, string Out, string Err) Run(string? workingDirectory, params string[] args)
    {
        try
        {
            using var p = Process.Start(Start(workingDirectory, args))!;
            p.StandardInput.Close();
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output, err.Result);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return (-1, string.Empty, string.Empty);
        }
    }

    /// <summary>Runs git, handing each stderr progress line on as it comes; killed on cancellation.</summary>
    private static async Task<(int Exit, string Err)> RunAsync(string? workingDirectory, string[] args,
        IProgress<GitCloneProgress>? progress, CancellationToken ct)
    {
        using var p = Process.Start(Start(workingDirectory, args))!;
        p.StandardInput.Close();
        var err = new System.Text.StringBuilder();
        p.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not { Length: > 0 } line) return;
            lock (err) err.AppendLine(line);
            progress?.Report(GitCloneProgress.Output(line));
        };
        p.BeginErrorReadLine();
        _ = p.StandardOutput.ReadToEndAsync(ct);
        try { await p.WaitForExitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { p.Kill(true); p.WaitForExit(); throw; }
        p.WaitForExit();
        lock (err) return (p.ExitCode, err.ToString());
    }

    private static ProcessStartInfo Start(string? workingDirectory, string[] args)
    {
        var info = new ProcessStartInfo("git")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
        };
        if (workingDirectory is not null) { info.ArgumentList.Add("-C"); info.ArgumentList.Add(workingDirectory); }
        foreach (var a in args) info.ArgumentList.Add(a);
        info.Environment["GIT_TERMINAL_PROMPT"] = "0";
        info.Environment["LC_ALL"] = "C";
        return info;
    }
}
