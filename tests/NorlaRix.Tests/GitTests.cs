/*
 * Tests for the git services that run the real git executable against throwaway repositories. Each
 * test builds its own repository through History or TestHost.Repo, then checks what the services
 * report against commits whose contents it knows. Run and Commit are the only paths to git from
 * the tests. The service provider and IGitService are static and shared by every test.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Git;
using NorlaRix.Core.GitDiff;

namespace NorlaRix.Tests;

public class GitTests
{
    private static readonly ServiceProvider Services = TestHost.Services();
    private static readonly IGitService Git = Services.GetRequiredService<IGitService>();

    /// <summary>
    /// Returns git's standard output trimmed, so a rev-parse hash comes back without its trailing
    /// newline and can be compared to hashes the services report.
    /// </summary>
    internal static string Run(string repo, params string[] args)
    {
        var info = new ProcessStartInfo("git") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = repo };
        // The -c pairs come before the subcommand so commits get an author identity without
        // relying on the machine's git configuration.
        foreach (var a in (string[])["-c", "user.name=Ann", "-c", "user.email=ann@example.org", .. args]) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }

    /// <summary>
    /// Stages with -A, so deletions are staged as well as new and changed files, and returns the
    /// new HEAD hash.
    /// </summary>
    private static string Commit(string repo, string message, Dictionary<string, string> files)
    {
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(repo, name), text);
        Run(repo, "add", "-A");
        Run(repo, "commit", "-q", "-m", message);
        return Run(repo, "rev-parse", "HEAD");
    }

    /// <summary>main: three commits, two touching Cart and Price together; feature: a conflicting edit of Price.</summary>
    private static (string Repo, string First, string Last) History()
    {
        var repo = TestHost.Repo(new());
        // -b main names the branch, so the summary's "main" does not depend on git's default
        // branch name.
        Run(repo, "init", "-q", "-b", "main");
        var first = Commit(repo, "start", new() { ["Cart.cs"] = "class Cart { void Add() { } }\n", ["Price.cs"] = "class Price { int Of() { return 1; } }\n" });
        Commit(repo, "price cart", new() { ["Cart.cs"] = "class Cart { void Add() { new Price(); } }\n", ["Price.cs"] = "class Price { int Of() { return 2; } }\n" });
        // feature branches after the second commit, so it shares start and price cart but not
        // total.
        Run(repo, "branch", "feature");
        var last = Commit(repo, "total", new() { ["Cart.cs"] = "class Cart { void Add() { } int Total() { return 3; } }\n", ["Price.cs"] = "class Price { int Of() { return 4; } }\n" });
        Run(repo, "checkout", "-q", "feature");
        // main sets Of to return 4 and feature to return 5 on the same line, which is the conflict
        // the merge scan must find.
        Commit(repo, "discount", new() { ["Price.cs"] = "class Price { int Of() { return 5; } }\n" });
        Run(repo, "checkout", "-q", "main");
        return (repo, first, last);
    }

    [Fact]
    public void LogFileHistoryAndCoupling()
    {
        var (repo, _, last) = History();
        Assert.True(Git.IsRepository(repo));

        var summary = Git.GetRepoSummary(repo);
        // The feature branch's discount commit is not on main, so the count is 3.
        Assert.Equal(3, summary.CommitCount);
        Assert.Equal(last, summary.Last!.Hash);
        Assert.Equal("main", summary.Branch);
        Assert.Equal(["total", "price cart", "start"], Git.GetRecentCommits(repo).Select(c => c.Message));

        var history = Git.GetFileHistory(repo, "Price.cs", recent: 2);
        // Price.cs changes in all three main commits, while recent: 2 limits only the list, not
        // the count.
        Assert.Equal(3, history.CommitCount);
        Assert.Equal(2, history.Recent.Count);
        Assert.Equal(1, history.AuthorCount);

        // Each returned commit lists only the requested path, even though every commit also
        // touched Price.cs.
        Assert.All(Git.GetCommitsTouching(repo, ["Cart.cs"]), c => Assert.Equal(["Cart.cs"], c.Files));
        var coupling = ChangeCoupling.For(Git.GetCommitFileSets(repo), "Cart.cs", minShared: 2);
        // Cart and Price change together in all 3 commits, which passes minShared 2. The pair's
        // order is not fixed, so both concatenations are accepted.
        Assert.Contains(coupling.Pairs, p => p.A + p.B is "Cart.csPrice.cs" or "Price.csCart.cs" && p.SharedCommits == 3);
    }

    [Fact]
    public async Task BranchesAndTheBranchMount()
    {
        var (repo, _, _) = History();
        var branches = Git.GetBranches(repo);
        Assert.Contains(branches, b => b.Name == "main" && b.IsCurrent);
        Assert.Contains(branches, b => b.Name == "feature" && !b.IsCurrent);

        var mounts = Services.GetRequiredService<IBranchMountService>();
        var mount = await mounts.MountAsync(repo, "feature");
        Assert.True(mount.IsMounted);
        Assert.Contains("return 5", File.ReadAllText(Path.Combine(mount.SourcePath, "Price.cs")));
        mounts.Release();
        // Release deletes the mounted checkout from disk.
        Assert.False(Directory.Exists(mount.SourcePath));

        Assert.Equal(BranchMountOutcome.BranchGone, (await mounts.MountAsync(repo, "nowhere")).Outcome);
    }

    [Fact]
    public async Task DiffBetweenCommitsAndTheConflictScan()
    {
        var (repo, first, last) = History();
        // From start to total, Cart gains Total and Price's Of changes its return value, so this
        // diff holds one addition and one modification.
        var diff = await Services.GetRequiredService<IGitDiffService>().DiffCommitsAsync(repo, first, last, analyzeMerge: false);
        Assert.Contains(diff.Changes, c => c.Kind == ChangeKind.FunctionAdded && c.Title.Contains("Total"));
        Assert.Contains(diff.Changes, c => c.Kind == ChangeKind.FunctionModified && c.Title.Contains("Of"));

        // Only Price.cs changed on both sides. Cart.cs changed only on main, so there is a single
        // conflict.
        var merge = Git.AnalyzeMerge(repo, "main", "feature")!;
        Assert.True(merge.HasConflicts);
        var conflict = Assert.Single(merge.Conflicts);
        Assert.Equal("Price.cs", conflict.FilePath);
        Assert.Contains("<<<<<<<", conflict.Hunk);
        Assert.False(Git.AnalyzeMerge(repo, "main", "main")!.HasConflicts);

        // A file renamed as it is: its functions are not new, and the change names the old path.
        Run(repo, "mv", "Cart.cs", "Basket.cs");
        Run(repo, "commit", "-q", "-m", "rename");
        var head = Run(repo, "rev-parse", "HEAD");
        // A commit that can't be checked out once (a file stands in the way) gives an empty diff, but not for good.
        File.WriteAllText(GitService.WorktreeRootFor(repo, head), "");
        Assert.True((await Services.GetRequiredService<IGitDiffService>().DiffCommitsAsync(repo, last, head)).IsEmpty);
        File.Delete(GitService.WorktreeRootFor(repo, head));
        var renamed = await Services.GetRequiredService<IGitDiffService>().DiffCommitsAsync(repo, last, head);
        // Apart from connection changes, the rename is the only change, reported as a file
        // modification naming both paths.
        var moved = Assert.Single(renamed.Changes, c => c.Kind != ChangeKind.ConnectionAdded && c.Kind != ChangeKind.ConnectionRemoved);
        Assert.Equal((ChangeKind.FileModified, "Cart.cs → Basket.cs"), (moved.Kind, moved.Detail));

        // Two files renamed to paths that differ only in case still compare.
        Directory.CreateDirectory(Path.Combine(repo, "Lib"));
        Run(repo, "mv", "Basket.cs", "Lib/Shop.cs");
        // Shop.cs and shop.cs differ only in letter case.
        Run(repo, "mv", "Price.cs", "Lib/shop.cs");
        Run(repo, "commit", "-q", "-m", "case twins");
        Assert.NotEmpty((await Services.GetRequiredService<IGitDiffService>().DiffCommitsAsync(repo, head, Run(repo, "rev-parse", "HEAD"))).Changes);
    }

    [Fact]
    public async Task CloneFromALocalPathAndABadUrl()
    {
        var (repo, _, last) = History();
        var into = TestHost.Repo(new());
        var clone = await Git.CloneAsync(repo, destinationDirectory: into);
        Assert.True(clone.Success, clone.Detail);
        // The clone's newest commit is main's last commit.
        Assert.Equal(last, Git.GetRecentCommits(clone.LocalPath!, 1).Single().Hash);

        Assert.Equal(GitCloneFailure.NotARepositoryUrl, (await Git.CloneAsync("not a url")).Reason);
        // A folder without a repository makes git itself fail, which gives CloneFailed with git's
        // message in Detail.
        var missing = await Git.CloneAsync(TestHost.Repo(new() { ["a.txt"] = "no repository here" }), destinationDirectory: into);
        Assert.Equal(GitCloneFailure.CloneFailed, missing.Reason);
        Assert.False(string.IsNullOrEmpty(missing.Detail));
    }

    [Fact]
    public void AFolderThatIsNoRepository()
    {
        var folder = TestHost.Repo(new() { ["a.txt"] = "x" });
        // A folder that is not a repository gives empty lists and a zero count here.
        Assert.False(Git.IsRepository(folder));
        Assert.Empty(Git.GetRecentCommits(folder));
        Assert.Empty(Git.GetBranches(folder));
        Assert.Equal(0, Git.GetFileHistory(folder, "a.txt").CommitCount);
    }
}
