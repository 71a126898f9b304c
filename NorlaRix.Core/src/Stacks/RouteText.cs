using System.Text.RegularExpressions;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// Route-string normalization shared by the router/controller analyzers and
/// the .NET minimal/controller API detectors.
/// </summary>
internal static class RouteText
{
    // ${...} is a URL-template interpolation (JS template literals);
    // {id}/{id?} is the shared router/controller path-variable syntax. Both
    // normalize to the same ":param" form.
    private static readonly Regex TemplateParam = new(@"\$\{[^}]*\}", RegexOptions.Compiled);
    private static readonly Regex CurlyParam = new(@"\{([A-Za-z_][\w]*)\??\}", RegexOptions.Compiled);

    /// <summary>
    /// " users/{id?}/ " gives "/users/:id", "/a/${x}?q=1" gives "/a/:param", and "" gives "/".
    /// </summary>
    public static string RoutePath(string raw)
    {
        var route = raw.Trim();
        var q = route.IndexOfAny(new[] { '?', '#' });
        // When an optional "{x?}" placeholder is present, its "?" belongs to the parameter, so
        // nothing is cut, including any real query after it.
        if (q >= 0 && !route.Contains("?}", StringComparison.Ordinal)) route = route[..q];
        route = TemplateParam.Replace(route, ":param");
        route = CurlyParam.Replace(route, ":$1");
        // A single pass: "a///b" becomes "a//b".
        route = route.Replace("//", "/");
        route = "/" + route.Trim('/', ' ');
        return route.Length == 0 ? "/" : route;
    }

    /// <summary>
    /// ("/api/", "users/{id}") gives "/api/users/:id"; two empty parts give "/".
    /// </summary>
    public static string Combine(string prefix, string route)
    {
        var p = prefix.Trim('/', ' ');
        var r = route.Trim('/', ' ');
        var combined = p == "" ? r : r == "" ? p : $"{p}/{r}";
        return RoutePath(combined);
    }

    /// <summary>
    /// Turns a file-based page path into a URL: route groups `(admin)` and
    /// `@` segments drop out, catch-alls `[[...slug]]` / `[...slug]` become `*`,
    /// and dynamic segments `[id]` become `:id`.
    /// </summary>
    public static string SegmentRoute(string sub)
    {
        var parts = sub.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var kept = new List<string>();
        foreach (var p in parts)
        {
            var s = p.Trim();
            if (s.Length == 0) continue;
            if (s.StartsWith('(') && s.EndsWith(')')) continue;          // (admin) — a group, not a URL part
            if (s.StartsWith('@')) continue;                              // @segment — not a URL part
            if (s.StartsWith("[[", StringComparison.Ordinal) || s.StartsWith("[...", StringComparison.Ordinal))
                { kept.Add("*"); continue; }                              // [[...slug]] / [...slug] → rest
            if (s.StartsWith('[') && s.EndsWith(']'))
                { kept.Add(":" + s.Trim('[', ']', '.')); continue; }      // [id] → :id
            kept.Add(s);
        }
        return "/" + string.Join('/', kept);
    }

    private static readonly HashSet<string> KnownVerbs = new(StringComparer.Ordinal)
        { "GET", "POST", "PUT", "PATCH", "DELETE", "OPTIONS", "HEAD", "ANY" };

    private static readonly Regex Word = new(@"[A-Za-z]+", RegexOptions.Compiled);

    /// <summary>
    /// Known verbs in first-seen order, upper-cased and deduplicated: "get, Post|get" gives ["GET",
    /// "POST"]. With no known verb the result is ["ANY"].
    /// </summary>
    public static string[] HttpVerbs(string list)
    {
        var found = new List<string>();
        foreach (Match m in Word.Matches(list))
        {
            var v = m.Value.ToUpperInvariant();
            if (KnownVerbs.Contains(v) && !found.Contains(v)) found.Add(v);
        }
        return found.Count > 0 ? found.ToArray() : new[] { "ANY" };
    }

    public static string ShortClass(string fq)
    {
        // Splits only on backslash: "App\Models\User" gives "User", while dotted names come back
        // whole.
        var i = fq.LastIndexOf('\\');
        return i < 0 ? fq : fq[(i + 1)..];
    }

    /// <summary>The last name of a written type or identifier: `App\Models.Cases` → `Cases`.</summary>
    public static string SimpleName(string written)
    {
        var t = written.Trim();
        var i = t.LastIndexOfAny(new[] { '\\', '.', '/' });
        return i < 0 ? t : t[(i + 1)..];
    }

    public static void AddEndpoint(
        List<Endpoint> into,
        HashSet<string> seen,
        int cap,
        string verb,
        string route,
        string handler,
        string sourceFile,
        EndpointOrigin origin = EndpointOrigin.Handler,
        string? handlerFile = null)
    {
        // Once cap is reached, every later endpoint is dropped. The key is verb plus route only,
        // so a repeat from another handler or file keeps the first.
        if (into.Count >= cap) return;
        var key = $"{verb} {route}";
        if (seen.Add(key)) into.Add(new Endpoint(verb, route, handler, sourceFile) { Origin = origin, HandlerFile = handlerFile });
    }
}
