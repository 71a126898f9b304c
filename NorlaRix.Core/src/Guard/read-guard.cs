using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorlaRix.Core.Storage;

namespace NorlaRix.Core.Guard;

/// <summary>
/// Reduces a search pattern to the single identifier it is about, or to nothing when the
/// pattern is not a plain symbol name.
/// </summary>
internal static class PatternShape
{
    /// <summary>
    /// Names shorter than three characters are treated as not a symbol, so "id" or "x" never
    /// trigger advice.
    /// </summary>
    private const int MinLength = 3;

    /// <summary>
    /// The identifier a <c>Grep</c> pattern names, with word boundaries and anchors peeled
    /// off, or null when what remains is not an identifier.
    /// </summary>
    public static string? IdentifierIn(string pattern)
    {
        // Anchors and word boundaries are peeled in a loop because they can nest in any order;
        // "^\bFoo\b$" needs two passes, and the loop stops once a pass changes nothing.
        var text = pattern.Trim();
        string before;
        do
        {
            before = text;
            if (text.StartsWith("\\b", StringComparison.Ordinal))
                text = text[2..];
            if (text.EndsWith("\\b", StringComparison.Ordinal))
                text = text[..^2];
            if (text.StartsWith('^'))
                text = text[1..];
            if (text.EndsWith('$'))
                text = text[..^1];
        }
        while (text != before);

        // Anything left that is not a bare identifier, such as "Foo.*Bar" or "a|b", makes the
        // guard stay silent instead of guessing.
        return IsIdentifier(text) ? text : null;
    }

    /// <summary>
    /// The file stem a <c>Glob</c> pattern names (last path segment, up to the first dot),
    /// or null when it holds a wildcard or is not an identifier.
    /// </summary>
    public static string? FileStemIn(string pattern)
    {
        // Backslashes are normalised first so "src\\Widget.cs" and "src/Widget.cs" both yield the
        // segment "Widget.cs"; an empty or all-slash pattern gives null.
        var name = pattern.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        if (name is null)
            return null;

        // The stem stops at the first dot, so "Widget.Tests.cs" gives "Widget".
        var dot = name.IndexOf('.');
        var stem = dot >= 0 ? name[..dot] : name;
        // Any glob metacharacter in the stem means the pattern matches many files and names no
        // single symbol.
        if (stem.Contains('*') || stem.Contains('?') || stem.Contains('[') || stem.Contains('{'))
            return null;

        return IsIdentifier(stem) ? stem : null;
    }

    private static bool IsIdentifier(string s)
    {
        if (s.Length < MinLength)
            return false;
        // The first character must be a letter or underscore, so "3D" is rejected even though it
        // is alphanumeric.
        if (!char.IsLetter(s[0]) && s[0] != '_')
            return false;
        foreach (var c in s)
            if (!char.IsLetterOrDigit(c) && c != '_')
                return false;
        return true;
    }
}

/// <summary>
/// How the guard answers a search hook: stay silent, advise, or deny, given how many
/// declarations the searched symbol has in the index.
/// </summary>
internal static class Redirector
{
    /// <summary>
    /// What the hook is allowed to say about a <c>Grep</c>/<c>Glob</c>, or that it must say
    /// nothing at all. <see cref="GuardAction.None"/> is the overwhelmingly common answer and
    /// means the call is not about an identifier or the index does not know the word. A
    /// second identical search is <see cref="GuardAction.Repeat"/> and is left alone as well.
    /// </summary>
    public static GuardVerdict Evaluate(HookPayload payload, GuardOptions opts)
    {
        // Without an index path there is nothing to look up, so every call is left alone.
        if (opts.IndexPath is null)
            return new GuardVerdict(null, default, GuardAction.None, null);

        var symbol = payload.ToolName switch
        {
            "Grep" => PatternShape.IdentifierIn(payload.Pattern),
            "Glob" => PatternShape.FileStemIn(payload.Pattern),
            _ => null,
        };
        if (symbol is null)
            return new GuardVerdict(null, default, GuardAction.None, null);

        var facts = SymbolNameLookup.Lookup(opts.IndexPath, symbol);
        // An unknown word returns the symbol and facts but still stays silent.
        if (!facts.Known)
            return new GuardVerdict(symbol, facts, GuardAction.None, null);

        // Retry safety is decided before the verdict, because a deny is the one thing a
        // retry must never repeat: the agent that was refused once may have a string
        // search to run, and it must be able to run it.
        if (!SeenStore.FirstTime(opts, payload.SessionId, payload.ToolName, payload.Pattern))
            return new GuardVerdict(symbol, facts, GuardAction.Repeat, null);

        // Denial depends only on the declaration count and mode; every other first-seen known
        // symbol gets advice.
        return ShouldDeny(facts, payload)
            ? new GuardVerdict(symbol, facts, GuardAction.Deny, DenyJson(DenyReason(symbol, facts, payload, opts)))
            : new GuardVerdict(symbol, facts, GuardAction.Suggest, SuggestJson(Advice(symbol, facts, payload, opts)));
    }

    /// <summary>
    /// A deny is reserved for the one case where the tool itself is known to be
    /// inadequate: more than one declaration. Where there is a single declaration a text
    /// search is exactly as good, the cost of refusing it is a wasted retry, and what the
    /// structural index is there to answer — "who calls this" — is not something a regex
    /// search can do at all.
    ///
    /// Plan mode and subagents are exempt: they get the advisory instead, which they can
    /// ignore.
    /// </summary>
    private static bool ShouldDeny(SymbolNameFacts facts, HookPayload payload) =>
        facts.Declarations > 1 && !payload.IsPlanMode && !payload.IsSubagent;

    private static string DenyReason(string symbol, SymbolNameFacts facts, HookPayload payload, GuardOptions opts)
    {
        var census = Census(symbol, facts);
        return $"This project is indexed by Dallazo, and {census}. {Calls(symbol, payload, opts)} " +
               "A text search returns matching lines and cannot tell a declaration from a call, so it costs you more output and answers less. " +
               "If you specifically want text occurrences — a comment, a string, a config key, a file this index does not parse — run the same search again and it will go through.";
    }

    private static string Advice(string symbol, SymbolNameFacts facts, HookPayload payload, GuardOptions opts)
    {
        var census = Census(symbol, facts);
        return $"Your search is running as normal. For future reference: this project is indexed by Dallazo, and {census}. " +
               $"If what you want is where it is declared or what calls it, {Calls(symbol, payload, opts)} " +
               "That answers structurally what a text search can only approximate.";
    }

    private static string Census(string symbol, SymbolNameFacts facts)
    {
        // Singular and plural are chosen by count, e.g. 1 declaration across 2 files.
        var files = facts.Files == 1 ? "1 file" : $"{facts.Files} files";
        var declarations = facts.Declarations == 1 ? "1 declaration" : $"{facts.Declarations} declarations";
        return $"'{symbol}' has {declarations} across {files} in it";
    }

    /// <summary>
    /// How to reach the index from here. The repository root the hook resolved is exactly
    /// the <c>path</c> every Dallazo tool takes, so the suggestion is one the agent can copy
    /// without resolving anything itself. It falls back to the current directory when the
    /// hook could not tell what the repo was.
    /// </summary>
    private static string Calls(string symbol, HookPayload payload, GuardOptions opts)
    {
        // "." is used when the repo root was not resolved, so the suggested call still has a path
        // argument.
        var root = opts.RepoPath ?? ".";
        // Glob searches are about files, so only find_definition is offered; Grep also gets
        // find_callers.
        return payload.ToolName == "Glob"
            ? $"mcp__dallazo__find_definition(path: \"{root}\", name: \"{symbol}\") returns the file that declares it, with the line."
            : $"mcp__dallazo__find_definition(path: \"{root}\", name: \"{symbol}\") returns each declaration fully qualified with file:line, and " +
              $"mcp__dallazo__find_callers(path: \"{root}\", symbol: \"{symbol}\") returns the call sites attributed to their enclosing method.";
    }

    /// <summary>
    /// Both payloads use the PreToolUse hook output shape: a deny carries permissionDecision,
    /// advice carries additionalContext and lets the call proceed.
    /// </summary>
    private static string DenyJson(string reason) => JsonSerializer.Serialize(
        new { hookSpecificOutput = new { hookEventName = "PreToolUse", permissionDecision = "deny", permissionDecisionReason = reason } });

    private static string SuggestJson(string advice) => JsonSerializer.Serialize(
        new { hookSpecificOutput = new { hookEventName = "PreToolUse", additionalContext = advice } });
}

/// <summary>
/// Remembers which searches this session has already been shown advice for, so advice is
/// surfaced exactly once per distinct (tool, pattern) — and, more importantly, so a genuine
/// retry of a search the guard blocked is let through.
///
/// The retry rule is the load-bearing part. A guard that refuses to be reasoned with is
/// worse than no guard: the agent burns turns trying to obtain an answer it was always
/// entitled to. Precisely <b>what is elided</b> is the same search repeated — not every
/// identifier search, and not every repeat: the first refusal for a given (tool, pattern)
/// in a given session is a deny, and the second identical call is the agent telling the
/// guard that it wants the match anyway, so the search runs. One refusal is enough to make
/// the point; a second one is just a wall.
/// </summary>
internal static class SeenStore
{
    public static bool FirstTime(GuardOptions opts, string sessionId, string tool, string pattern)
    {
        var dir = opts.StateDirectory;
        // With no state directory every search counts as a repeat, so the guard can never deny or
        // advise.
        if (dir is null)
            return false;
        try
        {
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, Safe(sessionId) + ".seen");
            // The NUL separator keeps tool and pattern from running together, so ("Grep","Xy") and
            // ("GrepX","y") hash differently.
            var entry = Hash(tool + "\0" + pattern);
            if (File.Exists(file))
            {
                foreach (var line in File.ReadLines(file))
                    if (line.Length > 0 && string.Equals(line, entry, StringComparison.Ordinal))
                        return false;
            }
            // The entry is recorded before the verdict is returned, so the second identical call
            // finds it and goes through.
            File.AppendAllText(file, entry + Environment.NewLine);
            return true;
        }
        catch
        {
            // Returning false here means a failing store degrades to letting searches through,
            // never to repeated denials.
            return false;  // state dir gone/unwritable: never fail the hook over bookkeeping
        }
    }

    /// <summary>
    /// Sixteen hex characters (64 bits of SHA-256) keep lines short; the pattern itself is never
    /// written to disk.
    /// </summary>
    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..16];

    private static string Safe(string sessionId)
    {
        // The session id becomes a file name, so only letters, digits, '-' and '_' survive, capped
        // at 64 characters; an id with none of these shares the file "unknown".
        var s = new string(sessionId.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').Take(64).ToArray());
        return s.Length == 0 ? "unknown" : s;
    }
}
