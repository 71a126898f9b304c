namespace NorlaRix.Core.Indexing.Shared;

/// <summary>
/// Bounds applied while extracting call sites. Every figure sits well above the
/// largest real body in the curated set, so a generated file that blows past the
/// budget loses its tail instead of its hours, and no ordinary file is ever truncated.
/// </summary>
public static class IndexCaps
{
    /// <summary>
    /// At most this many call sites are kept per file; the rest are dropped from the tail.
    /// </summary>
    public const int CallSitesPerFile = 600;

    /// <summary>
    /// Per call site, the object-literal keys kept.
    /// </summary>
    public const int ObjectKeysPerCall = 100;

    /// <summary>
    /// Per call site, the generic type arguments kept.
    /// </summary>
    public const int TypeArgsPerCall = 8;

    /// <summary>
    /// Per call site, the argument segments kept.
    /// </summary>
    public const int ArgSegmentsPerCall = 24;

    /// <summary>
    /// Per call site, the enclosing calls recorded as ancestors.
    /// </summary>
    public const int AncestorCallsPerCall = 12;
}
