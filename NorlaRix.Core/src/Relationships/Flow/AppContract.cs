using NorlaRix.Core.Common;
using NorlaRix.Core.Stacks;
using NorlaRix.Core.Stacks.Containers;

namespace NorlaRix.Core.Relationships.Flow;

/// <summary>
/// An API contract between two apps inside the repo: a CONSUMER app makes calls, a PROVIDER app
/// serves endpoints, and the routes line up. The route-join primitive a service map is built on.
/// </summary>
internal sealed record AppContract(
    string From,
    string To,
    IReadOnlyList<ContractCall> Calls,
    int Total)
{
    /// <summary>"N endpoint(s)", or "N of M endpoints" when this contract was trimmed.</summary>
    public string Label => Total <= Calls.Count
      ? $"{Calls.Count} endpoint{(Calls.Count == 1 ? "" : "s")}"
      : $"{Calls.Count} of {Total:N0} endpoints";

    /// <summary>Footer note when this contract had more endpoints than were pulled.</summary>
    public string? Truncation => Total <= Calls.Count
      ? null
      : $"… {Total - Calls.Count:N0} more";
}

/// <summary>
/// Derives <see cref="AppContract"/>s from the stack's route model — endpoints (the provider side)
/// and consumed endpoints (the consumer side) — joining them on (verb, normalised path).
///
/// Deliberately catalogue-free: the match is against the MODEL's own endpoints, not any framework
/// list — so every stack that surfaces a normalised route joins for free.
///
/// Self-calls are dropped (a component calling itself is not an inter-app contract), as is any call
/// whose authority is not one of this repo's own.
/// </summary>
internal static class AppContractResolver
{
    /// <summary>Routes listed per contract pair; the full count is <see cref="AppContract.Total"/>.
    /// A pair's calls enumerate DISTINCT ROUTES, so the sample is what a repo calls, not how many
    /// call sites call it.</summary>
    private const int CallCap = 40;

    /// <summary>
    /// Joins provider endpoints to consumer calls on verb and normalised route and returns one
    /// contract per ordered pair of distinct apps. The result is sorted by consumer, then by
    /// provider, so the same input always gives the same list.
    /// </summary>
    public static IReadOnlyList<AppContract> Resolve(
        StackReport stack, ContainerMap map, IReadOnlyList<Container> apps)
    {
        // The authorities that address THIS repo's own apps.
        var mine = ConsumedUrl.OwnAuthorities.From(apps);

        // With no endpoints, or no consumed endpoints, no join is possible, so this returns an
        // empty list before any table is built.
        if (stack.Endpoints.Count == 0 || stack.ConsumedEndpoints.Count == 0)
            return [];

        // The provider table: (verb, route) → app. The first provider of a route wins.
        var exact = new Dictionary<(string Verb, string Route), string>();
        // AND the verb-free form, so the route alone still binds when the verb differs.
        // Verb-first stays the tiebreak whenever it's allowed to be.
        var exactAnyVerb = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var ep in stack.Endpoints)
        {
            // An endpoint with no source file cannot be assigned to an app, so it provides
            // nothing.
            if (string.IsNullOrEmpty(ep.SourceFile)) continue;
            var app = map.Assign(ep.SourceFile);
            if (app == "<repo-root>") continue; // a repo-loose file is not an app boundary
            // Both provider and consumer routes go through Split and then NormalizeRoute, so the
            // two sides compare in the same form.
            var route = Relationships.Graph.GraphNames.NormalizeRoute(ConsumedUrl.Split(ep.Route).Path);
            // TryAdd keeps the first provider of a route, so the result depends on the order of
            // stack.Endpoints.
            exact.TryAdd((Verb(ep.HttpMethod), route), app);
            exactAnyVerb.TryAdd(route, app);
        }

        // Every endpoint was skipped, either for having no file or for sitting at the repo root,
        // so no call can match.
        if (exact.Count == 0) return [];

        var byPair  = new Dictionary<(string From, string To), List<ContractCall>>();
        var totalByPair = new Dictionary<(string From, string To), int>();
        // The key holds from, to, verb and route. Two different verbs on one route therefore count
        // as two distinct calls.
        var walked = new HashSet<(string From, string To, string Verb, string Route)>();

        foreach (var call in stack.ConsumedEndpoints)
        {
            if (string.IsNullOrEmpty(call.SourceFile)) continue;

            // The consumer's app comes from the call's own file, the same way a provider's app
            // comes from its endpoint file.
            var from = map.Assign(call.SourceFile);
            if (from == "<repo-root>") continue;

            var parts = ConsumedUrl.Split(call.Route);
            // A call not addressed at this repo's own authorities reaches ANOTHER deployable — the
            // external edge's job, not an inter-app contract.
            if (!mine.Owns(parts.Authority)) continue;

            var route = Relationships.Graph.GraphNames.NormalizeRoute(parts.Path);
            var verb  = Verb(call.HttpMethod);

            // Verb and route first, then the route alone.
            if (!exact.TryGetValue((verb, route), out var to) && !exactAnyVerb.TryGetValue(route, out to)) continue;

            // This check comes before the dedupe add, so a self-call never takes a slot in walked.
            if (to == from) continue;                         // a component calling itself
            // Each (consumer, provider, verb, route) is counted once, however many call sites repeat it.
            if (!walked.Add((from, to, verb, route))) continue;

            var pair = (from, to);
            if (!byPair.TryGetValue(pair, out var rows)) byPair[pair] = rows = [];

            // Total counts every distinct call, even those beyond CallCap. For example, 55
            // distinct routes give Total 55 but only 40 rows.
            totalByPair[pair] = totalByPair.GetValueOrDefault(pair) + 1;

            // A pair enumerates DISTINCT routes (the walk above keeps one row per (route, verb)), so
            // the Total it declares counts distinct call routes.
            if (rows.Count < CallCap) rows.Add(new ContractCall(verb, route));
        }

        // Rows are sorted by route and then verb after the cap is applied. The cap therefore keeps
        // the first 40 in walk order, not the first 40 alphabetically.
        return [.. byPair
            .Select(kv => new AppContract(
                kv.Key.From,
                kv.Key.To,
                [.. kv.Value.OrderBy(call => call.Route, StringComparer.Ordinal)
                            .ThenBy(call => call.Verb, StringComparer.Ordinal)],
                Total: totalByPair.GetValueOrDefault(kv.Key)))
            .OrderBy(c => c.From, StringComparer.Ordinal)
            .ThenBy(c => c.To, StringComparer.Ordinal)];
    }

    /// <summary>An absent HTTP method reads as <c>ANY</c>; a present one is trimmed and
    /// upper-cased.</summary>
    private static string Verb(string method) =>
        string.IsNullOrWhiteSpace(method) ? "ANY" : method.Trim().ToUpperInvariant();
}
