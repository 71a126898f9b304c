using System.Text;
using System.Text.RegularExpressions;

namespace NorlaRix.Core.Indexing;

/// <summary>
/// A single .gitignore rule: the translation of one glob-ish entry into a regex that matches a normalized,
/// '/'-delimited path relative to the scan root.
///
/// Glob semantics follow git: "*" matches within one segment, "?" matches one non-'/' char, "**" crosses '/',
/// "dir/" matches directories only, "!" negates, and a leading or embedded "/" anchors to the .gitignore's own
/// directory. A relative name without a '/' matches a basename at any depth.
/// </summary>
internal sealed class GitIgnoreRule
{
    private readonly Regex _regex;

    private GitIgnoreRule(Regex regex, bool negated, bool directoryOnly)
    {
        _regex = regex;
        Negated = negated;
        DirectoryOnly = directoryOnly;
    }

    /// <summary>A "!pattern" rule - re-includes paths an earlier rule ignored.</summary>
    public bool Negated { get; }

    /// <summary>A "pattern/" rule - matches directories (and so everything beneath them), never plain files.</summary>
    public bool DirectoryOnly { get; }

    /// <summary>True when <paramref name="localPath"/> (a '/'-delimited path relative to this rule's base) matches.</summary>
    public bool IsMatch(string localPath) => _regex.IsMatch(localPath);

    /// <summary>Builds a rule from one .gitignore line, or returns null for blanks, comments, and unusable entries.</summary>
    public static GitIgnoreRule? Parse(string raw)
    {
        // Only trailing whitespace is trimmed; leading spaces stay part of the pattern.
        string text = raw.TrimEnd();
        if (text.Length == 0 || text[0] == '#') return null;

        bool negated = text[0] == '!';
        if (negated) text = text[1..];
        // A lone "!" leaves nothing to match.
        if (text.Length == 0) return null;

        bool directoryOnly = text.EndsWith('/');
        if (directoryOnly) text = text[..^1];

        bool anchored = text.StartsWith('/');
        if (anchored) text = text[1..];
        else if (text.Contains('/')) anchored = true;

        // Entries such as "/" or "!/" reduce to nothing here.
        if (text.Length == 0) return null;

        string body = Translate(text);
        string pattern = anchored ? "^" + body + "(?:/.*)?$" : "(?:^|.*/)" + body + "(?:/.*)?$";

        return new GitIgnoreRule(
            new Regex(pattern, RegexOptions.Compiled | RegexOptions.CultureInvariant),
            negated,
            directoryOnly);
    }

    private static string Translate(string glob)
    {
        var sb = new StringBuilder(glob.Length * 2);
        for (int i = 0; i < glob.Length; i++)
        {
            char c = glob[i];
            switch (c)
            {
                case '*':
                    if (i + 1 < glob.Length && glob[i + 1] == '*')
                    {
                        i++;                                  // consume the second '*'
                        if (i + 1 < glob.Length && glob[i + 1] == '/')
                        {
                            sb.Append("(?:.*/)?");            // "**/" crosses directories, including none
                            i++;
                        }
                        else
                        {
                            // A "**" not followed by '/' spans any characters, separators
                            // included.
                            sb.Append(".*");
                        }
                    }
                    else
                    {
                        sb.Append("[^/]*");
                    }
                    break;
                case '?':
                    sb.Append("[^/]");
                    break;
                default:
                    // Every other character is literal, so '.' or '+' cannot act as regex syntax.
                    sb.Append(Regex.Escape(c.ToString()));
                    break;
            }
        }
        return sb.ToString();
    }
}
