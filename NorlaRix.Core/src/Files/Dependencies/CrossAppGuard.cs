using NorlaRix.Core.Relationships.Graph;
using NorlaRix.Core.Stacks;
using NorlaRix.Core.Stacks.Containers;

namespace NorlaRix.Core.Files.Dependencies;

/// <summary>
/// Decides whether an edge between two indexed files crosses an application boundary
/// and whether that crossing can be trusted enough to say.
///
/// A container is a separately deployed thing. Two containers run in two processes
/// with two package graphs, so an edge between them is almost always a toolchain
/// artefact: a JavaScript import followed across a shared package root, a C#
/// <c>ProjectReference</c> resolving outside its unit. Printing one as "depends on"
/// produces a confident lie about a boundary that does not exist by design.
///
/// The guard answers <see cref="Crosses"/> from the deployment roots held in
/// <see cref="FileBuckets"/>, and only for files whose imports are captured.
/// </summary>
internal sealed class CrossAppGuard
{
    private readonly FileBuckets _buckets;

    private CrossAppGuard(FileBuckets buckets) => _buckets = buckets;

    /// <summary>
    /// Null when the guard has no work to do — no stack, or fewer than two
    /// deployment roots, so no cross-app edge can exist. Callers treat null
    /// exactly like no guard: every crossing is shown.
    /// </summary>
    public static CrossAppGuard? For(StackReport? stack, IEnumerable<string> files)
    {
        IReadOnlyList<Container>? containers = stack?.Containers;
        if (containers is null || containers.Count < 2)
        {
            return null;
        }

        FileBuckets buckets = FileBuckets.Build(containers, files, StringComparer.OrdinalIgnoreCase);
        // Fewer than two buckets after assignment means the files sit under at most one root, so
        // no crossing is possible.
        return buckets.Count < 2 ? null : new CrossAppGuard(buckets);
    }

    /// <summary>
    /// True when both endpoints are assigned, the owners differ, <i>and</i> both are
    /// files whose imports the indexer actually captures.
    /// </summary>
    public bool Crosses(string from, string to)
    {
        string? a = _buckets.AppOf(from);
        string? b = _buckets.AppOf(to);
        // An endpoint assigned to no container is never reported as crossing.
        return a is not null && b is not null
            && !string.Equals(a, b, StringComparison.Ordinal)
            && ImportsAreCaptured(from) && ImportsAreCaptured(to);
    }

    /// <summary>
    /// Languages whose relationship extractors record import targets at index
    /// time: JavaScript, TypeScript, Vue (its script-block imports) and Python.
    /// </summary>
    private static bool ImportsAreCaptured(string path) => System.IO.Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".js" or ".jsx" or ".mjs" or ".cjs" => true,
        ".ts" or ".mts" or ".cts" or ".tsx" => true,
        ".vue" => true,
        ".py" or ".pyi" => true,
        _ => false,
    };
}
