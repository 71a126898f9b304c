namespace NorlaRix.Core.Stacks.Node;

/// <summary>Source files for Node stack signal detection. Framework build output, public assets,
/// snapshots, and storybook output are excluded here because runtime signals are shipped app code,
/// not checked-in artifacts or tool inputs.</summary>
internal static class SourceScan
{
    private static readonly string[] SourceExts = [".ts", ".tsx", ".js", ".jsx", ".mjs", ".cjs", ".mts", ".cts", ".vue", ".svelte"];
    private static readonly string[] ExtraIgnore = [".next", ".nuxt", ".svelte-kit", ".angular", ".turbo", ".cache", ".output", "public", "assets", "__snapshots__", "storybook-static", "__tests__", "__mocks__", "e2e"];
    private static readonly string[] Skip = TestFiles.NodeSkip;

    /// <summary>
    /// Only the Node source extensions are read, files over the byte limit are dropped, and each
    /// text is passed through StripCode by its extension before any signal regex runs on it.
    /// </summary>
    public static IReadOnlyList<SourceFile> Read(string root) =>
        SourceWalk.Read(root, SourceExts, ExtraIgnore, maxFiles: 2500, maxDepth: 7, Skip)
                  .Select(s => new SourceFile(s.Path, SourceText.StripCode(s.Text, Path.GetExtension(s.Path)))).ToList();
}
