namespace NorlaRix.Core.Indexing;

/// <summary>
/// The stack of .gitignore rules in force while walking a directory tree.
///
/// Each directory that ships a .gitignore extends its parent's scope rather than replacing it - rules in a
/// deeper .gitignore refine the rules inherited from above, and a negation there can un-ignore something an
/// ancestor ignored. Evaluation consults ancestors first so a closer .gitignore decides ties, which is git's
/// own precedence.
/// </summary>
internal sealed class GitIgnoreScope
{
    /// <summary>The scope a walk starts from - no rules, nothing ignored.</summary>
    public static readonly GitIgnoreScope Empty = new(parent: null, baseRel: string.Empty, rules: Array.Empty<GitIgnoreRule>());

    private readonly GitIgnoreScope? _parent;
    private readonly string _baseRel;
    private readonly IReadOnlyList<GitIgnoreRule> _rules;

    private GitIgnoreScope(GitIgnoreScope? parent, string baseRel, IReadOnlyList<GitIgnoreRule> rules)
    {
        _parent = parent;
        _baseRel = baseRel;
        _rules = rules;
    }

    /// <summary>
    /// The scope for the directory at (<paramref name="dirFullPath"/>, “<paramref name="dirRel"/>”): this scope
    /// extended with whatever that directory's .gitignore contributes. Returns this scope unchanged when the
    /// directory has no .gitignore or nothing usable in one.
    /// </summary>
    public GitIgnoreScope ForDirectory(string dirFullPath, string dirRel)
    {
        string gitignore = Path.Combine(dirFullPath, ".gitignore");
        // Returning the same instance means a directory without a .gitignore adds no level to the
        // chain.
        if (!File.Exists(gitignore)) return this;

        var rules = new List<GitIgnoreRule>();
        try
        {
            foreach (string line in File.ReadAllLines(gitignore))
            {
                GitIgnoreRule? rule = GitIgnoreRule.Parse(line);
                if (rule != null) rules.Add(rule);
            }
        }
        catch
        {
            // An unreadable .gitignore is treated as absent, and the walk continues under
            // inherited rules.
            return this;
        }

        // A file holding only blanks or comments adds no level either.
        return rules.Count == 0 ? this : new GitIgnoreScope(this, dirRel, rules);
    }

    /// <summary>
    /// True when <paramref name="pathRel"/> (a '/'-delimited path relative to the scan root) is ignored by any
    /// rule in this scope or an ancestor. Callers are expected to prune an ignored directory rather than walking
    /// into it, matching git's own behavior for untracked directories.
    /// </summary>
    public bool IsIgnored(string pathRel, bool isDir)
    {
        bool? decision = null;
        Evaluate(pathRel, isDir, ref decision);
        // Null means no rule matched, which counts as not ignored.
        return decision == true;
    }

    private void Evaluate(string pathRel, bool isDir, ref bool? decision)
    {
        // Ancestors first: a deeper .gitignore decides ties, so its result is applied last and sticks.
        _parent?.Evaluate(pathRel, isDir, ref decision);

        // A rule only sees paths inside its own directory, rewritten relative to it.
        if (!TryRelativize(pathRel, out string local)) return;

        foreach (var rule in _rules)
        {
            if (rule.DirectoryOnly && !isDir) continue;
            // Later matches overwrite earlier ones, so within one file the last matching line wins
            // and a negation can re-include.
            if (rule.IsMatch(local)) decision = !rule.Negated;
        }
    }

    private bool TryRelativize(string pathRel, out string local)
    {
        if (_baseRel.Length == 0)
        {
            local = pathRel;
            return true;
        }

        // With base "src", "src/a/b.cs" yields "a/b.cs"; "srcx/a" and "src" itself are rejected,
        // so a .gitignore never matches its own directory.
        if (pathRel.Length > _baseRel.Length
            && pathRel.StartsWith(_baseRel, StringComparison.Ordinal)
            && pathRel[_baseRel.Length] == '/')
        {
            local = pathRel[(_baseRel.Length + 1)..];
            return true;
        }

        local = string.Empty;
        return false;
    }
}
