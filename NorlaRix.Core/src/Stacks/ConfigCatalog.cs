using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks.Php;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// The configuration files a project reads at boot, and what role each one plays. Derived from the
/// `ModuleConfigs` vocabularies, so whatever a new language names lands here without a second list to
/// keep in sync. When two vocabularies name the same stem, the first one wins.
/// </summary>
public static class ConfigCatalog
{
    private static readonly IReadOnlyDictionary<string, ProjectSurface> Seams;

    static ConfigCatalog()
    {
        // Stems are compared ignoring case, so stems that differ only in case collide.
        var seams = new Dictionary<string, ProjectSurface>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in PhpStackDetector.ModuleConfigs)
            foreach (var (stem, seam) in v.SeamByFileStem)
                seams.TryAdd(stem, seam);
        Seams = seams;
    }

    /// The seam a file stands at by the basename it carries, or null when it carries none. Basename
    /// only: `config/app.php` and `app.config.js` both look up `app`.
    public static ProjectSurface? SeamFor(string filePath)
    {
        if (string.IsNullOrEmpty(filePath)) return null;
        // Backslashes become slashes so a Windows-style path yields its basename on any platform.
        var stem = Path.GetFileNameWithoutExtension(filePath.Replace('\\', '/'));
        // A trailing ".config" is dropped, so app.config.js looks up "app". The length check
        // leaves a bare ".config" stem as it is.
        if (stem.EndsWith(".config", StringComparison.OrdinalIgnoreCase) && stem.Length > ".config".Length)
            stem = stem[..^".config".Length];
        return Seams.TryGetValue(stem, out var seam) ? seam : null;
    }
}
