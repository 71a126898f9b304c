namespace NorlaRix.Core.Stacks;

/// <summary>
/// The framework-owned half of an <see cref="ILanguageStack"/>'s root vocabulary.
/// </summary>
public sealed record FrameworkEntryPoints
{
    /// <summary>
    /// Method names the framework promises to call. Matched per declaration, as
    /// <see cref="EntryPoint"/>'s <c>FeatureFromMethod</c>. This is a mechanism: the machine
    /// really does call them.
    /// </summary>
    public IReadOnlyList<string> LifecycleMethods { get; init; } = Array.Empty<string>();

    /// <summary>
    /// File suffixes whose type, whatever its name, is a roster entry the framework
    /// instantiates.
    /// </summary>
    public IReadOnlyList<string> ComponentFileExtensions { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Globstar file patterns for boot files named by the language's own law (npm's
    /// <c>scripts.dev → tsx src/server.ts</c>). Per-file, as <see cref="EntryPoint.Path"/>.
    /// </summary>
    public IReadOnlyList<string> EntryFiles { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Globstar file patterns for dispatch files. Per-file, as <c>EntryPoint.Path</c>.
    /// </summary>
    public IReadOnlyList<string> RouterFiles { get; init; } = Array.Empty<string>();

    /// <summary>The value for languages that declare no root vocabulary.</summary>
    public static readonly FrameworkEntryPoints None = new();
}
