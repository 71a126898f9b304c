using NorlaRix.Core.Common;

namespace NorlaRix.Core.Demo;

/// <summary>
/// The bundled demonstration application, identified by its fixed root.
/// </summary>
public static class DemoProject
{
    /// <summary>
    /// The demo's fixed identifier, kept so anything still keyed by it keeps working.
    /// </summary>
    [Obsolete("A fixed identifier for the bundled demo, not a write target.")]
    public static readonly Guid Id = new("a3d1f0c7-6b48-4f2e-9c31-2f0d5a7e8b14");
    /// <summary>
    /// The folder under AppPaths.DemoRoot that Path and IsDemoPath compare against.
    /// </summary>
    public const string FolderName = "dallazo-demo-shop";
    /// <summary>
    /// A const is copied into callers at compile time, so they only pick up a change to it when
    /// they are rebuilt.
    /// </summary>
    public const string Version = "2";

    /// <summary>Where to read the bundled application from.</summary>
    public static string Path => System.IO.Path.Combine(AppPaths.DemoRoot, FolderName);

    /// <summary>
    /// A separate marker file beside the bundled application.
    /// </summary>
    public static string MarkerPath => System.IO.Path.Combine(AppPaths.DemoRoot, "dallazo-demo-shop.version");

    /// <summary>Normalizes both sides, so separators and letter case in a path
    /// cannot defeat the match.</summary>
    public static bool IsDemoPath(string? path) =>
        !string.IsNullOrWhiteSpace(path)
        && PathPolicy.Normalize(path!) == PathPolicy.Normalize(Path);
}
