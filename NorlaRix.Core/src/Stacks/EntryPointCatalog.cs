/*
 * Merges the entry-point descriptions from each listed language stack into one list, then flattens
 * it into four lookup sets that are built once, when the type is first used. Entries repeated
 * across stacks collapse into a single set element.
 */
namespace NorlaRix.Core.Stacks;

using Stacks.CSharp;
using Stacks.Dart;
using Stacks.Java;
using Stacks.Kotlin;
using Stacks.Node;
using Stacks.Php;
using Stacks.Python;
using Stacks.Scala;

/// <summary>
/// Entry-point knowledge, aggregated from the stack catalogs. Used by
/// build detection (stack fingerprints) and by core propagation
/// (roots with no predecessors → GraphEntry).
/// </summary>
public static class EntryPointCatalog
{
    /// <summary>
    /// Static initializers run in declaration order, so this list must stay above the properties
    /// that read it; otherwise they would read null during type initialization.
    /// </summary>
    private static readonly List<FrameworkEntryPoints> Detectors =
    [
        .. CSharpStackDetector.ModuleEntryPoints,
        .. JavaStackDetector.ModuleEntryPoints,
        .. NodeStackDetector.ModuleEntryPoints,
        .. PhpStackDetector.ModuleEntryPoints,
        .. PythonStackDetector.ModuleEntryPoints,
        .. ScalaStackDetector.ModuleEntryPoints,
        .. KotlinStackDetector.ModuleEntryPoints,
        .. DartStackDetector.ModuleEntryPoints,
    ];

    /// <summary>
    /// Method names are compared case-sensitively, unlike the three file sets below, which ignore
    /// case.
    /// </summary>
    public static IReadOnlySet<string> LifecycleMethods { get; } = Detectors
        .SelectMany(e => e.LifecycleMethods)
        .ToHashSet(StringComparer.Ordinal);

    public static IReadOnlySet<string> ComponentFileExtensions { get; } = Detectors
        .SelectMany(e => e.ComponentFileExtensions)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlySet<string> EntryFiles { get; } = Detectors
        .SelectMany(e => e.EntryFiles)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlySet<string> RouterFiles { get; } = Detectors
        .SelectMany(e => e.RouterFiles)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);
}
