using NorlaRix.Core.Common;

namespace NorlaRix.Core.Stacks;

/// <summary>The names that are always harmless to sweep for on a pivot.</summary>
public static class PivotNoiseCatalog
{
    /// <summary>All pivot-noise method names.</summary>
    public static IReadOnlySet<string> Methods { get; } =
        // Module-owned vocabulary (CSharp/Java/Node/Php).
        NorlaRix.Core.Stacks.CSharp.CSharpStackDetector.ModuleNonPivots
            .Concat(NorlaRix.Core.Stacks.Java.JavaStackDetector.ModuleNonPivots)
            .Concat(NorlaRix.Core.Stacks.Node.NodeStackDetector.ModuleNonPivots)
            .Concat(NorlaRix.Core.Stacks.Php.PhpStackDetector.ModuleNonPivots)
            .SelectMany(names => names)
        // The stdlib floor, which applies to every repo.
        .Concat(StdlibCatalog.Methods)
        .ToHashSet(StringComparer.Ordinal);
}
