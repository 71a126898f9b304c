/*
 * Builds a call graph from the symbols and references in a symbol store, then answers questions
 * about that graph: who uses a symbol, overall counts, and which callables are pivots. Build
 * matches each reference to candidate callables by simple name and narrows the set by receiver
 * kind, walking the base-type hierarchy of repository types. The edges keep the reference's file,
 * line, snippet and conditions. GetUsage, ComputeStats and FindPivots each read a built CallGraph
 * and share nothing else, so Build must run first. Unresolved references stay in the graph as
 * edges with a null callee.
 */
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Indexing;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.CallGraph;

public sealed class CallGraphService : ICallGraphService
{
    /// <summary>
    /// Each reference yields one edge when nothing matches, or one edge per matched target; edges
    /// get the ambiguous flag when more than one target matched.
    /// </summary>
    public CallGraph Build(ISymbolStore store)
    {
        var symbols = store.AllSymbols();
        var refs = store.AllReferences();

        // Overloads and same-named members of different types share one list, because references
        // carry only a target name.
        var callableByName = new Dictionary<string, List<CodeSymbol>>(StringComparer.Ordinal);
        foreach (var s in symbols)
        {
            if (!SymbolKindRules.IsCallable(s.Kind)) continue;
            if (!callableByName.TryGetValue(s.Name, out var list))
                callableByName[s.Name] = list = new List<CodeSymbol>();
            list.Add(s);
        }

        // Types are keyed by simple name, so two types with the same simple name pool their base
        // names into one set. Base names are reduced to simple names so they can be looked up as
        // keys here.
        var basesBySimpleName = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var t in symbols)
        {
            if (!SymbolKindRules.IsTypeOrModule(t.Kind)) continue;
            if (!basesBySimpleName.TryGetValue(t.Name, out var bagSet))
                basesBySimpleName[t.Name] = bagSet = new HashSet<string>(StringComparer.Ordinal);
            foreach (var b in t.BaseTypes) bagSet.Add(SimpleName(b));
        }

        var ancestorCache = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // A receiver type counts as part of the repository only if some indexed type or module has
        // that simple name.
        bool isRepoType(string simpleName) => basesBySimpleName.ContainsKey(simpleName);
        // Breadth-first walk that returns the type itself plus every base reachable through the
        // map, cached per name. Bases not found in the map are still added but not expanded. The
        // Add check stops cycles: if A lists B and B lists A, the walk ends with {A, B}.
        HashSet<string> ancestorsOf(string typeSimpleName)
        {
            if (ancestorCache.TryGetValue(typeSimpleName, out var cached)) return cached;
            var result = new HashSet<string>(StringComparer.Ordinal);
            var queue = new Queue<string>();
            queue.Enqueue(typeSimpleName);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (!result.Add(current)) continue;
                if (!basesBySimpleName.TryGetValue(current, out var bases)) continue;
                foreach (var b in bases) queue.Enqueue(b);
            }
            ancestorCache[typeSimpleName] = result;
            return result;
        }

        // Nodes include types and modules as well as callables, so GetUsage can find a type's
        // members by name prefix.
        var nodes = symbols.Where(s => SymbolKindRules.IsCallable(s.Kind) || SymbolKindRules.IsTypeOrModule(s.Kind)).ToList();
        var edges = new List<CallEdge>(refs.Count);
        foreach (var r in refs)
        {
            // References made outside any symbol get an empty caller name, which the readers below
            // skip.
            var callerFull = r.FromSymbolFullName ?? string.Empty;
            var targets = Resolve(callableByName, r, ancestorsOf, isRepoType);
            if (targets.Count == 0)
            {
                edges.Add(new CallEdge
                {
                    CallerFullName = callerFull,
                    CalleeFullName = null,
                    TargetName = r.TargetName,
                    FilePath = r.FilePath,
                    Line = r.Line,
                    Snippet = r.Snippet,
                    Conditions = r.Conditions
                });
                continue;
            }

            var ambiguous = targets.Count > 1;
            foreach (var t in targets)
            {
                edges.Add(new CallEdge
                {
                    CallerFullName = callerFull,
                    CalleeFullName = t.FullName,
                    CalleeFilePath = t.FilePath,
                    TargetName = r.TargetName,
                    FilePath = r.FilePath,
                    Line = r.Line,
                    Snippet = r.Snippet,
                    IsAmbiguous = ambiguous,
                    Conditions = r.Conditions
                });
            }
        }
        return new CallGraph(nodes, edges);
    }

    public SymbolUsage GetUsage(CallGraph graph, CodeSymbol symbol)
    {
        // For a type or module, the family is every node whose full name equals it or begins with
        // it plus a dot. For "App.Svc" that includes "App.Svc.Run" but not "App.SvcX". Any other
        // symbol is its own one-member family.
        HashSet<string> family = SymbolKindRules.IsTypeOrModule(symbol.Kind)
            ? graph.Nodes
                .Where(n => n.FullName == symbol.FullName
                    || n.FullName.StartsWith(symbol.FullName + ".", StringComparison.Ordinal))
                .Select(n => n.FullName)
                .ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal) { symbol.FullName };

        var callers = new List<CallSite>();
        var callees = new List<CallSite>();
        var seenCallers = new HashSet<(string Name, string File, int Line)>();
        var seenCallees = new HashSet<(string Name, string File, int Line)>();

        foreach (var member in family)
        {
            foreach (var edge in graph.CallersOf(member))
            {
                // Edges from outside any symbol have no caller to report.
                if (edge.CallerFullName.Length == 0) continue;
                // Calls between members of the same family are internal and are left out of both
                // lists.
                if (family.Contains(edge.CallerFullName)) continue;
                // The same caller at the same file and line is listed once, even when it reaches
                // several family members or matched several targets.
                if (!seenCallers.Add((edge.CallerFullName, edge.FilePath, edge.Line))) continue;
                callers.Add(new CallSite
                {
                    SymbolFullName = edge.CallerFullName,
                    Name = SimpleName(edge.CallerFullName),
                    FilePath = edge.FilePath,
                    Line = edge.Line,
                    Snippet = edge.Snippet,
                    IsAmbiguous = edge.IsAmbiguous,
                    Conditions = edge.Conditions
                });
            }
            foreach (var edge in graph.CalleesOf(member))
            {
                if (edge.CalleeFullName != null && family.Contains(edge.CalleeFullName)) continue;
                // Unresolved callees show their raw target name, and that name also serves as the
                // dedup key in place of the missing full name.
                var name = edge.CalleeFullName is { } resolved ? SimpleName(resolved) : edge.TargetName;
                if (!seenCallees.Add((edge.CalleeFullName ?? name, edge.FilePath, edge.Line))) continue;
                callees.Add(new CallSite
                {
                    SymbolFullName = edge.CalleeFullName,
                    Name = name,
                    FilePath = edge.FilePath,
                    Line = edge.Line,
                    Snippet = edge.Snippet,
                    IsAmbiguous = edge.IsAmbiguous,
                    Conditions = edge.Conditions
                });
            }
        }

        return new SymbolUsage
        {
            Symbol = symbol,
            Callers = callers.OrderBy(c => c.FilePath, StringComparer.Ordinal).ThenBy(c => c.Line).ToList(),
            Callees = callees.OrderBy(c => c.FilePath, StringComparer.Ordinal).ThenBy(c => c.Line).ToList()
        };
    }

    /// <summary>
    /// Counts all edges in a single pass. Unresolved edges are tallied as external by target name,
    /// and only resolved edges feed the per-symbol called and calling counts.
    /// </summary>
    public CallGraphStats ComputeStats(CallGraph graph)
    {
        var nodeByName = new Dictionary<string, CodeSymbol>(StringComparer.Ordinal);
        foreach (var n in graph.Nodes) nodeByName.TryAdd(n.FullName, n);

        int callables = graph.Nodes.Count(n => SymbolKindRules.IsCallable(n.Kind));
        int types = graph.Nodes.Count(n => SymbolKindRules.IsTypeOrModule(n.Kind));

        var calledCount = new Dictionary<string, int>(StringComparer.Ordinal);
        var callsCount = new Dictionary<string, int>(StringComparer.Ordinal);
        var externalCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var calledInternally = new HashSet<string>(StringComparer.Ordinal);
        var callsInternally = new HashSet<string>(StringComparer.Ordinal);
        int resolved = 0, external = 0, ambiguous = 0;

        foreach (var e in graph.Edges)
        {
            // The ambiguous count overlaps the resolved count, since ambiguous edges also carry a
            // callee.
            if (e.IsAmbiguous) ambiguous++;
            if (e.CalleeFullName is { } c)
            {
                resolved++;
                calledCount[c] = calledCount.GetValueOrDefault(c) + 1;
                calledInternally.Add(c);
                if (e.CallerFullName.Length > 0)
                {
                    callsCount[e.CallerFullName] = callsCount.GetValueOrDefault(e.CallerFullName) + 1;
                    callsInternally.Add(e.CallerFullName);
                }
            }
            else
            {
                external++;
                externalCounts[e.TargetName] = externalCounts.GetValueOrDefault(e.TargetName) + 1;
            }
        }

        // Used for RootCount: a callable counts when no resolved edge targets it.
        bool isCalled(CodeSymbol n) => SymbolKindRules.IsCallable(n.Kind) && !calledInternally.Contains(n.FullName);
        // Used for LeafCount: a callable counts when it is the caller of no resolved edge.
        bool callsSomething(CodeSymbol n) => SymbolKindRules.IsCallable(n.Kind) && !callsInternally.Contains(n.FullName);
        CallHotspot hotspot(KeyValuePair<string, int> kv) => Hotspot(nodeByName, kv.Key, kv.Value);

        return new CallGraphStats
        {
            Callables = callables,
            Types = types,
            Edges = graph.Edges.Count,
            ResolvedEdges = resolved,
            ExternalEdges = external,
            AmbiguousEdges = ambiguous,
            RootCount = graph.Nodes.Count(isCalled),
            LeafCount = graph.Nodes.Count(callsSomething),
            AvgFanOut = callables == 0 ? 0 : Math.Round((double)resolved / callables, 1),
            MostCalled = calledCount.OrderByDescending(kv => kv.Value).Take(8).Select(hotspot).ToList(),
            MostCalling = callsCount.OrderByDescending(kv => kv.Value).Take(8).Select(hotspot).ToList(),
            ExternalTargets = externalCounts.OrderByDescending(kv => kv.Value).Take(8)
                .Select(kv => new CallHotspot { Name = kv.Key, Count = kv.Value }).ToList()
        };
    }

    private static CallHotspot Hotspot(Dictionary<string, CodeSymbol> nodeByName, string fullName, int count)
    {
        var sym = nodeByName.GetValueOrDefault(fullName);
        return new CallHotspot
        {
            Name = sym?.Name ?? SimpleName(fullName),
            FullName = fullName,
            Count = count,
            FilePath = sym?.FilePath,
            Line = sym?.StartLine ?? 0
        };
    }

    /// <summary>
    /// Ranks callables by fan-in and fan-out over a filtered edge set. File-level rankings come
    /// from the optional file graph, and the same limit applies to every list.
    /// </summary>
    public PivotReport FindPivots(
        CallGraph graph,
        int limit = 25,
        RoleMap? roles = null,
        NorlaRix.Core.Relationships.RelationshipGraph? fileGraph = null)
    {
        var nodeByName = new Dictionary<string, CodeSymbol>(StringComparer.Ordinal);
        foreach (var n in graph.Nodes) nodeByName.TryAdd(n.FullName, n);

        var testNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var n in graph.Nodes)
            if (n.FilePath is { } path && TestFiles.IsTest(path)) testNames.Add(n.FullName);

        // Only edges that identify a single callee and a real, distinct caller are kept. Edges
        // touching test-file symbols or plumbing names are dropped on either end, so those symbols
        // cannot become pivots.
        var counted = graph.Edges.Where(e =>
            !e.IsAmbiguous
            && e.CalleeFullName is { } callee
            && e.CallerFullName.Length > 0
            && e.CallerFullName != callee
            && !testNames.Contains(callee)
            && !testNames.Contains(e.CallerFullName)
            && !IsPlumbing(callee)
            && !IsPlumbing(e.CallerFullName)).ToList();

        var degrees = GraphDegrees.Analyze<CallEdge>(counted, e => e.CallerFullName, e => e.CalleeFullName!);
        var roleMap = roles ?? RoleMap.Empty;

        // Module-scope names are excluded from the pivot lists, though their edges still counted
        // toward their partners' degrees.
        var all = degrees
            .Where(kv => !ModuleScope.IsModule(kv.Key))
            .Select(kv =>
            {
                var sym = nodeByName.GetValueOrDefault(kv.Key);
                return new CodePivot
                {
                    Name = sym?.Name ?? SimpleName(kv.Key),
                    FullName = kv.Key,
                    FilePath = sym?.FilePath,
                    Line = sym?.StartLine ?? 0,
                    FanIn = kv.Value.FanIn,
                    FanOut = kv.Value.FanOut,
                    Kind = ToPivotKind(kv.Value.Role),
                    Score = kv.Value.FanIn * 1.5 + kv.Value.FanOut,
                    Role = roleMap.ForFile(sym?.FilePath),
                };
            })
            .ToList();

        // Averages are taken over the non-module entries that appear in the filtered edges, not
        // over all callables.
        double avgIn = all.Count == 0 ? 0 : all.Average(p => p.FanIn);
        double avgOut = all.Count == 0 ? 0 : all.Average(p => p.FanOut);

        var (impact, heavy) = FilePivotAnalyzer.Rank(fileGraph, limit);

        return new PivotReport
        {
            Impact = all.OrderByDescending(p => p.FanIn).ThenByDescending(p => p.FanOut).Take(limit).ToList(),
            Heavy = all.OrderByDescending(p => p.FanOut).ThenByDescending(p => p.FanIn).Take(limit).ToList(),
            FileImpact = impact,
            FileHeavy = heavy,
            CallableCount = graph.Nodes.Count(n => SymbolKindRules.IsCallable(n.Kind)),
            AvgFanIn = Math.Round(avgIn, 1),
            AvgFanOut = Math.Round(avgOut, 1),
            Edges = AccountEdges(graph.Edges, counted.Count, testNames),
        };
    }

    /// <summary>
    /// Each edge lands in the first matching bucket: unresolved, then ambiguous, then test or
    /// plumbing. Self-calls and edges with an empty caller fall into none of these buckets and are
    /// also not counted, so the buckets plus Counted can be less than Total.
    /// </summary>
    private static PivotEdgeAccounting AccountEdges(
        IReadOnlyList<CallEdge> edges,
        int counted,
        HashSet<string> testNames)
    {
        int ambiguous = 0, unresolved = 0, testOrPlumbing = 0;
        foreach (var e in edges)
        {
            if (e.CalleeFullName is not { } callee)
                unresolved++;
            else if (e.IsAmbiguous)
                ambiguous++;
            else if (testNames.Contains(callee)
                     || testNames.Contains(e.CallerFullName)
                     || IsPlumbing(callee)
                     || IsPlumbing(e.CallerFullName))
                testOrPlumbing++;
        }
        return new PivotEdgeAccounting
        {
            Total = edges.Count,
            Counted = counted,
            Ambiguous = ambiguous,
            Unresolved = unresolved,
            TestOrPlumbing = testOrPlumbing,
        };
    }

    /// <summary>
    /// Any role other than the three named ones maps to Ordinary.
    /// </summary>
    private static PivotKind ToPivotKind(HubRole role) => role switch
    {
        HubRole.Hub => PivotKind.Hub,
        HubRole.Orchestrator => PivotKind.Orchestrator,
        HubRole.Both => PivotKind.Both,
        _ => PivotKind.Ordinary,
    };

    /// <summary>
    /// Matches only the last name segment, so a listed method name counts as plumbing on every
    /// type.
    /// </summary>
    private static bool IsPlumbing(string fullName) => PivotNoiseCatalog.Methods.Contains(SimpleName(fullName));

    private static HashSet<string> Bag(Dictionary<string, HashSet<string>> map, string key)
    {
        if (!map.TryGetValue(key, out var bag))
            map[key] = bag = new HashSet<string>(StringComparer.Ordinal);
        return bag;
    }

    /// <summary>
    /// Tries receiver-specific rules in order, and the first rule that decides returns. An empty
    /// result means the reference stays unresolved. Returning several candidates makes the edge
    /// ambiguous.
    /// </summary>
    private static List<CodeSymbol> Resolve(
        IReadOnlyDictionary<string, List<CodeSymbol>> callableByName,
        SymbolReference r,
        Func<string, HashSet<string>> ancestorsOf,
        Func<string, bool> isRepoType)
    {
        if (!callableByName.TryGetValue(r.TargetName, out var candidates) || candidates.Count == 0)
            return new List<CodeSymbol>();

        // For a call on the caller's own instance, candidates must be declared on the caller's
        // type or one of its ancestors. This result is returned even when empty, with no fallback.
        if (r.ReceiverKind == ReceiverKind.Self && r.FromSymbolFullName is { } callerFull)
        {
            var declaringType = DeclaringType(callerFull);
            if (declaringType.Length > 0)
            {
                var chain = ancestorsOf(declaringType);
                return candidates.Where(s => chain.Contains(DeclaringType(s.FullName))).ToList();
            }
        }

        // A call on a chained expression has no known receiver type, so it resolves only to a
        // single candidate in the same file.
        if (r.ReceiverKind == ReceiverKind.Chained)
        {
            var sameFile = candidates.Where(s => SameFile(s, r)).ToList();
            return sameFile.Count == 1 ? sameFile : new List<CodeSymbol>();
        }

        // A static call matches the declaring type's simple name exactly. If nothing matches,
        // resolution continues with the general rules.
        if (r.ReceiverKind == ReceiverKind.Static && r.ReceiverType is { Length: > 0 } type)
        {
            var sameType = candidates.Where(s => DeclaringType(s.FullName) == type).ToList();
            if (sameType.Count > 0) return sameType;
        }

        // An instance call matches candidates declared in the receiver type's hierarchy. If none
        // match and the receiver is not a repository type, the call is left unresolved rather than
        // guessed by name.
        if (r.ReceiverKind == ReceiverKind.Instance && r.ReceiverType is { Length: > 0 } receiverType)
        {
            var chain = ancestorsOf(receiverType);
            var inHierarchy = candidates.Where(s => chain.Contains(DeclaringType(s.FullName))).ToList();
            if (inHierarchy.Count > 0) return inHierarchy;
            if (!isRepoType(receiverType)) return new List<CodeSymbol>();
        }

        // Names in the standard-library catalog resolve only to a single same-file candidate, so a
        // common method name is not pinned on an unrelated repository method.
        if (StdlibCatalog.Methods.Contains(r.TargetName))
        {
            var sameFile = candidates.Where(s => SameFile(s, r)).ToList();
            return sameFile.Count == 1 ? sameFile : new List<CodeSymbol>();
        }

        if (candidates.Count == 1) return candidates;

        // As a last step, same-file candidates are preferred; otherwise every candidate is
        // returned and the edge becomes ambiguous.
        var nearby = candidates.Where(s => SameFile(s, r)).ToList();
        return nearby.Count > 0 ? nearby : candidates;
    }

    /// <summary>
    /// Paths compare case-insensitively, so differences in letter case do not block a same-file
    /// match.
    /// </summary>
    private static bool SameFile(CodeSymbol s, SymbolReference r) =>
        string.Equals(s.FilePath, r.FilePath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Module full names get their display form; otherwise the segment after the last dot is
    /// returned, such as "Run" from "App.Svc.Run".
    /// </summary>
    private static string SimpleName(string fullName)
    {
        if (ModuleScope.IsModule(fullName)) return ModuleScope.DisplayNameOf(fullName);
        var dot = fullName.LastIndexOf('.');
        return dot < 0 ? fullName : fullName[(dot + 1)..];
    }

    /// <summary>
    /// Returns the segment just before the last dot. "App.Svc.Run" gives "Svc", "Svc.Run" gives
    /// "Svc", and names with no dot, or only a leading dot, give an empty string.
    /// </summary>
    private static string DeclaringType(string fullName)
    {
        var dot = fullName.LastIndexOf('.');
        if (dot <= 0) return string.Empty;
        var prev = fullName.LastIndexOf('.', dot - 1);
        return fullName[(prev + 1)..dot];
    }
}
