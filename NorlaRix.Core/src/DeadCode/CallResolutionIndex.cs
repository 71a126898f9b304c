using NorlaRix.Core.CallGraph;

namespace NorlaRix.Core.DeadCode;

/// <summary>
/// Where each call <i>actually</i> resolved, as opposed to where a declaration was written. The
/// reference scan in <see cref="DeadCodeService"/> resolves by name alone, so
/// <c>HealthController.Get()</c> finds <c>AccountController.Get()</c> and would keep both alive.
/// A call that is definitively recorded against a different target tells the two apart.
/// </summary>
public sealed class CallResolutionIndex
{
    private readonly Dictionary<string, NameResolution> _byName;

    private CallResolutionIndex(Dictionary<string, NameResolution> byName)
    {
        _byName = byName;
    }

    public static CallResolutionIndex From(CallGraph.CallGraph? graph)
    {
        if (graph is null) return Empty;

        var byName = new Dictionary<string, NameResolution>(StringComparer.Ordinal);
        // Edges are grouped by the bare target name, the same key the name-only reference scan
        // uses.
        foreach (var edge in graph.Edges)
        {
            if (!byName.TryGetValue(edge.TargetName, out var r))
                byName[edge.TargetName] = r = new NameResolution();
            r.CallingFiles.Add(edge.FilePath);
            // A single unresolved or ambiguous edge marks the whole name uncertain, no matter how
            // many other edges resolved cleanly.
            if (edge.CalleeFullName is null || edge.IsAmbiguous) r.Uncertain = true;
            else r.Targets.Add(edge.CalleeFullName);
        }
        return new CallResolutionIndex(byName);
    }

    /// <summary>
    /// True only when every caller of the name resolved definitively, at least one target is
    /// known, none of the targets is this declaration, and no caller sits in the declaring file.
    /// An unresolved or ambiguous caller keeps the declaration.
    /// </summary>
    public bool ResolvesElsewhere(string name, string? fullName, string declaringFile)
    {
        if (!_byName.TryGetValue(name, out var r) || r.Uncertain) return false;
        // The null-forgiving operator is there because HashSet.Contains accepts null. A null
        // fullName can never match a recorded target, since null callee names are never added to
        // Targets.
        return r.Targets.Count > 0 && !r.Targets.Contains(fullName!)
            && !r.CallingFiles.Contains(declaringFile);
    }

    public static readonly CallResolutionIndex Empty =
        new(new Dictionary<string, NameResolution>(StringComparer.Ordinal));

    private sealed class NameResolution
    {
        public HashSet<string> Targets { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Paths are compared case-insensitively here, while target names are compared ordinally.
        /// So declaringFile matches a calling file that differs from it only in letter case.
        /// </summary>
        public HashSet<string> CallingFiles { get; } = new(StringComparer.OrdinalIgnoreCase);
        public bool Uncertain { get; set; }
    }
}
