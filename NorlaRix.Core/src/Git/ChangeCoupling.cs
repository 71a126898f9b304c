
namespace NorlaRix.Core.Git;

/// <summary>CodeScene-style temporal coupling (Gall et al. / Tornhill 2015): over the last N
/// commits, count how often each PAIR of files changed together, and report the strongest
/// pairs. This is THE outcome signal for "would this change propose the right partner too?" —
/// a file that is seldom co-changed with anything is one whose churn-based recommendation is
/// a guess no matter how good the structure model looks.
/// Noise trimming, modeled on `code-maat`: a commit touching more than
/// <see cref="DefaultSweepThreshold"/> files is a mapping/refactor SWEEP and generates no
/// coupling pairs (it would pair every file in the repo with every other).</summary>
public static class ChangeCoupling
{
    /// <summary>code-maat's default "too many files in one commit" cut-off.</summary>
    public const int DefaultSweepThreshold = 30;

    /// <summary>Pairs co-changed fewer times than this are reliable-coupling noise, not signal.
    /// 2 matches code-maat's own minimum-shared-commits default.</summary>
    public const int DefaultMinShared = 2;

    /// <summary>Rank the strongest coupled pairs. Pair counting is O(commits × files²) with a
    /// tiny constant (a handful of files per kept commit after sweep-trimming).</summary>
    public static CouplingReport Rank(
        IReadOnlyList<(GitCommit Commit, IReadOnlyList<string> Files)> history,
        IReadOnlyCollection<string> files,
        int minShared = DefaultMinShared,
        int sweepThreshold = DefaultSweepThreshold,
        bool windowFull = false)
    {
        var wanted = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
        var revs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var counts = new Dictionary<(string A, string B), int>();
        int skipped = 0;

        foreach (var (_, raw) in history)
        {
            // The sweep test counts every raw entry, including unwanted files and repeats. So a
            // commit can be dropped even if few of the wanted files are in it.
            if (raw.Count > sweepThreshold) { skipped++; continue; }   // sweep
            // Filter to the wanted files, dedupe and sort case-insensitively, so the i<j loop
            // below always emits each pair in the same A<B order. Otherwise (x,y) and (y,x) would
            // become separate keys.
            var set = raw.Where(wanted.Contains).Distinct(StringComparer.OrdinalIgnoreCase)
                         .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            // Revisions count only kept commits, so sweeps leave both the shared count and the
            // degree denominator untouched.
            foreach (string f in set) revs[f] = revs.GetValueOrDefault(f) + 1;
            // ordered pair A<B, so each unordered pair is one dictionary key
            for (int i = 0; i < set.Count; i++)
                for (int j = i + 1; j < set.Count; j++)
                {
                    var key = (set[i], set[j]);
                    counts[key] = counts.GetValueOrDefault(key) + 1;
                }
        }

        var pairs = counts
            .Where(kv => kv.Value >= minShared)
            .Select(kv =>
            {
                int ca = revs.GetValueOrDefault(kv.Key.A), cb = revs.GetValueOrDefault(kv.Key.B);
                // Degree is shared commits over the mean revisions of the two files. For example,
                // 4 shared with 6 and 10 revisions gives base 8 and degree 50. 100 means the files
                // always moved together.
                double geo = (ca + cb) / 2d;   // CodeScene's degree base
                int degree = geo > 0
                    ? (int)Math.Round(100.0 * kv.Value / geo) : 0;
                return new CoupledPair { A = kv.Key.A, B = kv.Key.B,
                    SharedCommits = kv.Value, CommitsA = ca, CommitsB = cb, Degree = degree };
            })
            .OrderByDescending(p => p.Degree).ThenByDescending(p => p.SharedCommits)
            .ToList();

        // CommitsScanned includes the commits skipped as sweeps.
        return new CouplingReport
        {
            Pairs = pairs,
            CommitsScanned = history.Count,
            CommitsSkippedAsSweeps = skipped,
            SweepThreshold = sweepThreshold,
            WindowFull = windowFull,
        };
    }

    /// <summary>The "also change" view for one file: pairs are the subject against each file it
    /// co-changed with (co-change in both directions X↔Y is the same commit, so ordering is a
    /// convenience). Same sweep trimming as <see cref="Rank"/>.</summary>
    public static CouplingReport For(
        IReadOnlyList<(GitCommit Commit, IReadOnlyList<string> Files)> history,
        string file,
        int minShared = DefaultMinShared,
        int sweepThreshold = DefaultSweepThreshold,
        bool windowFull = false)
    {
        var revs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var shared = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int subjectCommits = 0, skipped = 0;

        foreach (var (_, raw) in history)
        {
            if (raw.Count > sweepThreshold) { skipped++; continue; }
            var set = raw.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Every file's revisions are counted before the subject check. So CommitsB is the
            // partner's total over kept commits, not just commits shared with the subject.
            foreach (string f in set) revs[f] = revs.GetValueOrDefault(f) + 1;
            if (!set.Contains(file, StringComparer.OrdinalIgnoreCase)) continue;
            subjectCommits++;
            foreach (string f in set)
                if (!string.Equals(f, file, StringComparison.OrdinalIgnoreCase))
                    shared[f] = shared.GetValueOrDefault(f) + 1;
        }

        var pairs = shared
            .Where(kv => kv.Value >= minShared)
            .Select(kv =>
            {
                int cb = revs.GetValueOrDefault(kv.Key);
                double geo = (subjectCommits + cb) / 2d;
                int degree = geo > 0
                    ? (int)Math.Round(100.0 * kv.Value / geo) : 0;
                // A is the subject as passed in. B keeps the casing of its first appearance in the
                // history.
                return new CoupledPair { A = file, B = kv.Key,
                    SharedCommits = kv.Value, CommitsA = subjectCommits, CommitsB = cb, Degree = degree };
            })
            .OrderByDescending(p => p.Degree).ThenByDescending(p => p.SharedCommits)
            .ToList();

        return new CouplingReport
        {
            Pairs = pairs,
            CommitsScanned = history.Count,
            CommitsSkippedAsSweeps = skipped,
            SweepThreshold = sweepThreshold,
            WindowFull = windowFull,
        };
    }
}
