using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.Relationships.Graph;

/// <summary>Shared state threaded through the edge generators.</summary>
internal sealed class GraphBuildContext
{
    private readonly FileBuckets _buckets;

    public SymbolIndex Symbols { get; }
    public bool ByFile { get; }
    public StringComparer IdComparer { get; }
    public HashSet<string> NodeIds { get; }
    public Dictionary<string, RelNode> Nodes { get; }
    public IReadOnlyDictionary<string, List<NorlaRix.Core.Models.CodeSymbol>> NodeSymbols { get; }
    public StackReport Stack { get; }

    /// <summary>Per-application file ownership.</summary>
    public FileBuckets Buckets => _buckets;

    public List<RelEdge> Edges { get; } = [];
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private readonly HashSet<string> _strongPairs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _infraCounts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _capsByKey = new(StringComparer.Ordinal);
    private readonly HashSet<Endpoint> _matchedInternally = [];

    /// <summary>
    /// The per-application limit on inbound touch edges into one boundary node. The global limit
    /// counts edges from every application together, so whichever application carries the most
    /// issue comments fills it and the rest are cut off - which is silently, so the user sees a
    /// partial picture and no sign that it is partial. One application's comments are not a
    /// license to exclude another's. With a single application this is exactly the old limit.
    /// </summary>
    private const int InfraEdgeCap = 48;
    private const int MinPerApp = 8;

    /// <summary>
    /// With several applications the global cap is split evenly but never below MinPerApp, so 2
    /// apps get 24 each and 10 apps get 8 each (not 4); the sum can then exceed InfraEdgeCap.
    /// </summary>
    private int PerAppCap => _buckets.Count >= 2
        ? Math.Max(MinPerApp, InfraEdgeCap / _buckets.Count)
        : InfraEdgeCap;

    public GraphBuildContext(SymbolIndex symbols, bool byFile, StringComparer idComparer,
        HashSet<string> nodeIds, Dictionary<string, RelNode> nodes,
        IReadOnlyDictionary<string, List<NorlaRix.Core.Models.CodeSymbol>> nodeSymbols,
        StackReport stack, FileBuckets? buckets = null)
    {
        Symbols = symbols;
        ByFile = byFile;
        IdComparer = idComparer;
        NodeIds = nodeIds;
        Nodes = nodes;
        NodeSymbols = nodeSymbols;
        Stack = stack;
        _buckets = buckets ?? FileBuckets.Empty;
    }

    /// <summary>Internal id -> external boundary edges for infrastructure nodes.</summary>
    public IReadOnlyDictionary<string, int> InfraCounts => _infraCounts;

    /// <summary>The consumed members pre-attributed above - the reconcile pass leaves them be.</summary>
    public IReadOnlySet<Endpoint> MatchedConsumed => _matchedInternally;

    /// <summary>
    /// Record that a consumed member already got its internal, typed edges - the reconcile
    /// pass must not turn it into a boundary anyway.
    /// </summary>
    public void MatchedInternally(Endpoint consumed) => _matchedInternally.Add(consumed);

    private static string EdgeKey(string src, string tgt, RelationKind kind) => $"e\0{src}\0{tgt}\0{kind}";
    private static string TouchKey(string codeNodeId, string infraId) => "t\0" + codeNodeId + "\0" + infraId;
    private static string StrongKey(string src, string tgt) => src + "\0" + tgt;

    public void Add(string src, string tgt, RelationKind kind)
    {
        // Self-loops and edges to nodes outside the visible set are discarded, so callers may pass
        // any resolved id.
        if (src == tgt) return;
        if (!NodeIds.Contains(src) || !NodeIds.Contains(tgt)) return;
        if (!_seen.Add(EdgeKey(src, tgt, kind))) return;
        Edges.Add(new RelEdge { SourceId = src, TargetId = tgt, Kind = kind, Label = EdgeLabel(kind) });
        // Any kind other than UsesType marks the pair as strongly linked, so later AddUsage calls
        // for the same ordered pair are dropped; a uses edge added first is not removed.
        if (kind != RelationKind.UsesType) _strongPairs.Add(StrongKey(src, tgt));
    }

    /// <summary>Skip a plain "uses" edge once a typed edge already links the pair.</summary>
    public void AddUsage(string src, string tgt)
    {
        if (_strongPairs.Contains(StrongKey(src, tgt))) return;
        Add(src, tgt, RelationKind.UsesType);
    }

    /// <summary>Resolve a symbol to its visible node id (the symbol itself, or its file).</summary>
    public string? NodeOf(string? fullName)
    {
        if (fullName == null) return null;
        // In file mode a symbol maps to its declaring file, and only when that file is a visible
        // node.
        if (ByFile)
            return Symbols.ByFull.TryGetValue(fullName, out var def) && NodeIds.Contains(def.FilePath)
                ? def.FilePath : null;
        // Otherwise the symbol itself wins, then its direct container; deeper ancestors are not
        // tried.
        if (NodeIds.Contains(fullName)) return fullName;
        return Symbols.ByFull.TryGetValue(fullName, out var sym)
            && sym.ContainerFullName is { } c
            && NodeIds.Contains(c)
                ? c : null;
    }

    public void Touch(string infraId, string codeNodeId, string label)
    {
        if (!NodeIds.Contains(codeNodeId) || codeNodeId == infraId) return;
        string capKey = CapKey(infraId, codeNodeId);
        // The cap is checked before the dedup key is recorded, so an edge refused here can still
        // be added later if an Untouch frees room under the same key.
        if (_capsByKey.GetValueOrDefault(capKey) >= PerAppCap) return;
        // Touch keys use a "t" prefix and EdgeKey an "e" prefix, so a touch and a typed edge
        // between the same pair never collide in the shared seen set.
        if (!_seen.Add(TouchKey(codeNodeId, infraId))) return;
        Edges.Add(new RelEdge { SourceId = codeNodeId, TargetId = infraId, Kind = RelationKind.Touches, Label = label });
        _capsByKey[capKey] = _capsByKey.GetValueOrDefault(capKey) + 1;
        _infraCounts[infraId] = _infraCounts.GetValueOrDefault(infraId) + 1;
    }

    /// <summary>The limit is per application, so an edge has to be kept under which
    /// application it comes from. With one application everything is a single bucket, exactly
    /// as it was.</summary>
    private string CapKey(string infraId, string codeNodeId)
    {
        // With fewer than two applications every touch on a boundary shares one counter keyed by
        // the boundary id alone.
        if (_buckets.Count < 2) return infraId;
        // A node without a file falls back to its own id, which in file mode is the file path; a
        // file outside any application shares the unsplit boundary counter.
        string file = Nodes.TryGetValue(codeNodeId, out var node) && !string.IsNullOrEmpty(node.File)
            ? node.File : codeNodeId;
        return _buckets.AppOf(file) is { } app ? infraId + "\0" + app : infraId;
    }

    /// <summary>
    /// Take back a touch edge that has turned out not to belong there. The symbol graph builds these
    /// eagerly, so a name can look like a type and later turn out to be a namespace or an
    /// entry-point route - and once a node carries a <c>Touches</c> edge the reconcile pass will
    /// not relocate it.
    /// </summary>
    public bool Untouch(string infraId, string codeNodeId)
    {
        // A false return from the seen set means the pair was never touched, or was refused by the
        // cap, so no counters change.
        if (!_seen.Remove(TouchKey(codeNodeId, infraId))) return false;
        int removed = Edges.RemoveAll(e =>
            e.Kind == RelationKind.Touches
            && string.Equals(e.SourceId, codeNodeId, StringComparison.Ordinal)
            && string.Equals(e.TargetId, infraId, StringComparison.Ordinal));
        if (removed == 0) return false;

        // These counts decide whether a boundary survives and how many nodes it is worth keeping,
        // so one that still counts the edge is one boundary too many.
        string capKey = CapKey(infraId, codeNodeId);
        // Counters that reach zero are removed rather than kept at zero, because
        // DropBoundaryIfUnused treats the mere presence of a key as a reason to keep the boundary.
        int left = _capsByKey.GetValueOrDefault(capKey) - removed;
        if (left > 0) _capsByKey[capKey] = left; else _capsByKey.Remove(capKey);

        int total = _infraCounts.GetValueOrDefault(infraId) - removed;
        if (total > 0) _infraCounts[infraId] = total; else _infraCounts.Remove(infraId);
        return true;
    }

    /// <summary>The application a node's file belongs to, or null without a layout.</summary>
    public string? AppOfNode(string codeNodeId)
    {
        if (_buckets.Count < 2) return null;
        string file = Nodes.TryGetValue(codeNodeId, out var node) && !string.IsNullOrEmpty(node.File)
            ? node.File : codeNodeId;
        return _buckets.AppOf(file);
    }

    /// <summary>
    /// Remove an infrastructure node this pass gave no reason to exist, but only when no one
    /// references it.
    /// </summary>
    public bool DropBoundaryIfUnused(string infraId)
    {
        if (_infraCounts.ContainsKey(infraId)) return false;
        // Even with no counted touches, any remaining edge in either direction keeps the node.
        if (Edges.Any(e => e.SourceId == infraId || e.TargetId == infraId)) return false;
        return Nodes.Remove(infraId);
    }

    /// <summary>Add a catalogue boundary node if it is not already present.</summary>
    public bool EnsureBoundary(string id, string? name = null)
    {
        // An existing node is left untouched, including its name, so the first caller to create a
        // boundary decides what it is called.
        if (Nodes.ContainsKey(id)) return false;
        Nodes[id] = new RelNode
        {
            Id = id,
            Name = name ?? NorlaRix.Core.Relationships.Boundaries.BoundaryCatalog.NameOf(id),
            Kind = id,
        };
        return true;
    }

    /// <summary>Ids of code nodes already linked to a given boundary.</summary>
    public HashSet<string> LinkedTo(string boundaryId) =>
        Edges.Where(e => e.TargetId == boundaryId).Select(e => e.SourceId).ToHashSet(StringComparer.Ordinal);

    private static string EdgeLabel(RelationKind kind) => kind switch
    {
        RelationKind.InheritsFrom => "inherits",
        RelationKind.Contains => "member",
        RelationKind.UsesType => "uses",
        _ => "calls",
    };
}
