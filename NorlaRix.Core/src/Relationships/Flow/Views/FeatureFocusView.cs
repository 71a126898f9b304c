using NorlaRix.Core.Relationships.Flow;
using NorlaRix.Core.Semantic;

namespace NorlaRix.Core.Relationships.Flow.Views;

/// <summary>What one tagged feature touches, as a connected graph around a focus core of the
/// feature's own code nodes. Boundaries the feature's members reach are included too.</summary>
internal static class FeatureFocusView
{
    public static FlowView Build(FlowGraph g, string featureName)
    {
        var features = g.Features;
        var core = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in g.Code)
            if (features.FeaturesForFile(node.File ?? node.Id).Any(f => string.Equals(f, featureName, StringComparison.Ordinal)))
                core.Add(node.Id);
        // An unknown or empty feature returns an empty view with a label in place of a view with
        // no nodes and no explanation.
        if (core.Count == 0)
            return new FlowView { Level = FlowLevel.FeatureFocus, FocusLabel = "Unknown feature: " + featureName };

        var included = new HashSet<string>(core, StringComparer.Ordinal);
        // Only boundaries the core reaches directly are added; other code nodes the core calls are
        // not pulled in.
        foreach (var e in g.Edges)
            if (core.Contains(e.SourceId) && g.ById.TryGetValue(e.TargetId, out var t) && FlowGraph.IsBoundary(t))
                included.Add(t.Id);
        return ConnectedView.BuildConnected(g, included, featureName, FlowLevel.FeatureFocus);
    }
}
