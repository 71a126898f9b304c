using System.Text.RegularExpressions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Scala;

/// <summary>
/// Route recovery for Scala server frameworks whose routes are expressions
/// rather than decorators: the Play <c>conf/routes</c> file, Play's SIRD
/// <c>case GET(p"…") =&gt; …</c> router bodies, and http4s's
/// <c>case GET -&gt; Root / …</c> matchers. Regexes over the scanned
/// routes/source text, not the full pattern language.
/// </summary>
internal static class ScalaRoutes
{
    private static readonly Regex PlayRouteLine = new(
        @"^\s*(GET|POST|PUT|PATCH|DELETE|HEAD|OPTIONS)\s+(\S+)\s+(\S+)",
        RegexOptions.Compiled);

    private static readonly Regex PlayIncludeLine = new(
        @"^\s*->\s+(\S+)\s+(\S+)", RegexOptions.Compiled);

    public static void PlayRoutesFile(string text, List<Endpoint> into, HashSet<string> seen, int cap, string sourceFile)
    {
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // Blank lines, '#' comments and lines starting with '+' are skipped before matching.
            if (line.Length == 0 || line[0] == '#' || line[0] == '+') continue;
            // A route line wins over an include; an include "-> /api api.Routes" is recorded with
            // method "ANY".
            if (PlayRouteLine.Match(line) is { Success: true } route)
            {
                RouteText.AddEndpoint(into, seen, cap, route.Groups[1].Value.ToUpperInvariant(),
                    PlayPath(route.Groups[2].Value), Handler(route.Groups[3].Value), sourceFile);
                continue;
            }
            if (PlayIncludeLine.Match(line) is { Success: true } include)
                RouteText.AddEndpoint(into, seen, cap, "ANY", PlayPath(include.Groups[1].Value),
                    Handler(include.Groups[2].Value), sourceFile);
        }
    }

    private static string PlayPath(string raw)
        => RouteText.RoutePath(string.Join('/', raw.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(seg => seg.StartsWith('*') ? "*" : seg.StartsWith('$') ? ":" + TrimParam(seg[1..]) : seg)));

    private static string Handler(string raw)
    {
        var call = raw;
        int paren = call.IndexOf('(');
        if (paren >= 0) call = call[..paren];
        var parts = call.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // "controllers.Users.show(id: Long)" becomes "Users.show"; a name without a dot is
        // returned trimmed.
        return parts.Length >= 2 ? parts[^2] + "." + parts[^1] : call.Trim();
    }

    private static readonly Regex SirdCase = new(
        @"case\s+(GET|POST|PUT|PATCH|DELETE|HEAD|OPTIONS)\s*\(\s*p""([^""]*)""",
        RegexOptions.Compiled);

    private static readonly Regex PrefixVal = new(
        @"\b(?:val|var)\s+prefix\w*\s*(?::[^=]+)?=\s*""([^""]*)""", RegexOptions.Compiled);

    public static void SirdRoutes(ScannedFile file, List<Endpoint> into, HashSet<string> seen, int cap)
    {
        // Only the first prefix val in the file applies, to every route in it.
        var prefix = PrefixOf(file.Text);
        foreach (Match m in SirdCase.Matches(file.Text))
            RouteText.AddEndpoint(into, seen, cap, m.Groups[1].Value.ToUpperInvariant(),
                RouteText.Combine(prefix, ScalaPath(m.Groups[2].Value)),
                HandlerAfter(file.Text, m.Index + m.Length, file.Stem), file.Path);
    }

    // Http4s's case head: `case req @ GET -> Root / …` or `case GET -> Root / …`,
    // up to the arm's `=>` on the same line.
    private static readonly Regex Http4sCase = new(
        @"case\s+(?:\w+\s*@\s*)?(GET|POST|PUT|PATCH|DELETE|HEAD|OPTIONS)\s*->\s*Root([^\r\n]*?)=>",
        RegexOptions.Compiled);

    private static readonly Regex RouterMount = new(
        @"Router\s*\(\s*""([^""]*)""\s*->", RegexOptions.Compiled);

    // The `as user` binder an authenticated route ends with is not a path segment.
    private static readonly Regex AuthedBinder = new(@"\s+as\s+\w+\s*$", RegexOptions.Compiled);

    private static readonly Regex FirstCall = new(
        @"([A-Za-z_]\w*)\s*\.\s*([A-Za-z_]\w*)", RegexOptions.Compiled);

    public static void Http4sRoutes(ScannedFile file, List<Endpoint> into, HashSet<string> seen, int cap)
    {
        var prefix = PrefixOf(file.Text);
        // A Router mount is used only when no prefix val exists, and only the first mount in the
        // file.
        if (prefix.Length == 0 && RouterMount.Match(file.Text) is { Success: true } mount)
            prefix = mount.Groups[1].Value;
        foreach (Match m in Http4sCase.Matches(file.Text))
        {
            // "/ "users" / id as user" loses its " as user" binder before segment parsing.
            var expr = AuthedBinder.Replace(m.Groups[2].Value.TrimEnd(), string.Empty);
            RouteText.AddEndpoint(into, seen, cap, m.Groups[1].Value.ToUpperInvariant(),
                RouteText.Combine(prefix, PathExpression(expr)),
                HandlerAfter(file.Text, m.Index + m.Length, file.Stem), file.Path);
        }
    }

    // Where a `:?` query guard or an `if` guard starts, with or without a slash before it.
    private static readonly Regex GuardStart = new(@":\?|(?:^|\s)if\b", RegexOptions.Compiled);

    // http4s's case head after Root: `/ "lit" / param`, bare `/ "lit"`, or
    // nothing for root arms; a `:?` query guard ends the path.
    private static string PathExpression(string expr)
    {
        var guard = GuardStart.Match(expr);
        if (guard.Success) expr = expr[..guard.Index];
        var segs = new List<string>();
        foreach (var part in expr.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var seg = part.Trim();
            if (seg.Length == 0) continue;
            // Segments after a query guard are dropped, so the guard never appears in the path.
            if (seg.StartsWith(':')) break;   // `:? …` query guards
            if (seg.StartsWith('"')) { segs.Add(seg.Trim('"')); continue; }
            var open = seg.IndexOf('(');
            // An extractor such as "IntVar(id)" yields its inner name, giving ":id".
            var typed = open > 0 ? seg[(open + 1)..].Trim(['(', ')', ' ']) : seg;
            segs.Add(":" + TrimParam(typed));
        }
        // A root arm with nothing after Root gives "/".
        return "/" + string.Join('/', segs);
    }

    private static string PrefixOf(string text)
        => PrefixVal.Match(text) is { Success: true } m ? m.Groups[1].Value : string.Empty;

    private static string ScalaPath(string raw)
        => RouteText.RoutePath(string.Join('/', raw.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(seg => seg.StartsWith('$') ? ":" + TrimParam(seg[1..]) : seg)));

    private static string TrimParam(string raw)
    {
        var name = raw.Trim();
        int cut = name.IndexOfAny(['<', ':', '[', ' ', ')', '"']);
        if (cut > 0) name = name[..cut];
        // Leading or trailing '$', '_', braces and spaces are removed; a name that ends up empty
        // becomes "param".
        name = name.Trim('$', '_', '{', '}', ' ');
        return name.Length > 0 ? name : "param";
    }

    /// <summary>The first `Object.method` a case arm's handler references — the next call after its `=>`.</summary>
    private static string HandlerAfter(string text, int from, string fallback)
    {
        // A match ending at the text's end has no arm body to look at, so the fallback (the file
        // stem) applies.
        if (from >= text.Length) return fallback;
        // Only 120 characters after "=>" are examined, cut at the next "case ", so one arm never
        // borrows the next arm's call.
        var region = text[from..Math.Min(text.Length, from + 120)];
        var next = region.IndexOf("case ", StringComparison.Ordinal);
        if (next >= 0) region = region[..next];
        return FirstCall.Match(region) is { Success: true } m
            ? m.Groups[1].Value + "." + m.Groups[2].Value
            : fallback;
    }
}
