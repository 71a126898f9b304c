namespace NorlaRix.Core.Stacks;

using System.Text.RegularExpressions;
using NorlaRix.Core.Models;

/// <summary>
/// Rust routes are attributes on fns: <c>#[get("/x")]</c> (actix/rocket). tree-sitter
/// gives us DecoratorShapes with Args[0] = the path literal. Rocket's
/// <c>.mount("/api", ...)</c> call supplies the prefix when exactly one is mounted.
/// <c>#[route(..)]</c> declarations carry no verb in their name and are only counted.
/// </summary>
internal static class RustRoutes
{
    static readonly HashSet<string> Verbs = new(StringComparer.OrdinalIgnoreCase)
        { "get", "post", "put", "delete", "patch", "head", "options" };

    // Rocket's <id> and <path..> segments, rewritten to :id and *.
    static readonly Regex RocketParam = new(@"<([A-Za-z_]\w*)(\.\.)?>", RegexOptions.Compiled);
    static readonly HashSet<string> UnverbedRouteMacros = new(StringComparer.OrdinalIgnoreCase)
        { "route" };

    internal readonly record struct MountResolution(string? Prefix, int DistinctCount, int UnverbedCount);

    /// <summary>
    /// Adds an endpoint for every verb attribute on a method or function and counts the
    /// verb-less route attributes.
    /// </summary>
    public static MountResolution Extract(IReadOnlyList<TypeShape> types,
        IReadOnlyList<CallFact> calls, List<Endpoint> into, HashSet<string> seen,
        int cap)
    {
        // The mount prefix is found before any route so that it applies to every route in the repo
        // alike.
        var res = ResolveMount(calls);

        int unverbed = 0;
        foreach (var t in types)
        {
            if ((t.Kind != SymbolKind.Method && t.Kind != SymbolKind.Function) || t.Decorators.Count == 0) continue;
            foreach (var d in t.Decorators)
            {
                // The name tail is worked out before the argument checks, but a route attribute
                // whose first argument is not a "/" path is neither an endpoint nor counted.
                var verb = LastSegment(d.Name);
                if (d.Args.Count == 0) continue;
                var raw = d.Args[0];
                if (raw.Length == 0 || raw[0] != '/') continue;
                if (!Verbs.Contains(verb))
                {
                    if (UnverbedRouteMacros.Contains(verb)) unverbed++;
                    continue;
                }
                var full = res.Prefix is { } p ? RouteText.Combine(p, raw) : raw;
                RouteText.AddEndpoint(into, seen, cap,
                    verb.ToUpperInvariant(), NormalizePath(full), t.Name, t.FilePath, EndpointOrigin.Handler);
            }
        }
        // ResolveMount always returns a count of zero; the real count of verb-less attributes is
        // filled in here.
        return res with { UnverbedCount = unverbed };
    }

    /// <summary>.mount("/api", ...) call sites — only an unambiguous single mount is used
    /// as the prefix, and "/" counts as none.</summary>
    static MountResolution ResolveMount(IReadOnlyList<CallFact> calls)
    {
        // The set is ordinal, so "/api" and "/API" count as two different mounts.
        var mounts = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in calls)
        {
            if (!string.Equals(c.Method, "mount", StringComparison.OrdinalIgnoreCase) || c.StringArgs.Count == 0) continue;
            var a = c.StringArgs[0];
            if (a.Length > 0 && a[0] == '/') mounts.Add(a);
        }
        var best = mounts.Count == 1 ? mounts.First() : null;
        // With a single mount of "/", DistinctCount is still 1 but the prefix is null, so routes
        // stay unprefixed.
        return new MountResolution(best == "/" ? null : best, mounts.Count, 0);
    }

    static string NormalizePath(string raw) => RouteText.RoutePath(RocketParam.Replace(raw,
        m => m.Groups[2].Success ? "*" : ":" + m.Groups[1].Value));

    static string LastSegment(string name)
    {
        // attribute name may be `actix_web :: get` or just `get`; compare the tail
        var i = name.LastIndexOf("::", StringComparison.Ordinal);
        // The tail is trimmed because the attribute name may keep the spaces around "::".
        return (i < 0 ? name : name[(i + 2)..]).Trim();
    }
}
