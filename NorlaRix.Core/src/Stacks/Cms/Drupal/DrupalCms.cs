using System.Text.RegularExpressions;

namespace NorlaRix.Core.Stacks.Cms.Drupal;

/// <summary>
/// Drupal — a core application (drupal/core via composer); also installed as
/// a MODULE inside another Drupal site, in which case the module manifest
/// IS the identity signal.
///
/// The prior detector looked only for a module manifest. A Drupal
/// application is `composer create-project drupal/recommended-project`,
/// which carries no *.info.yml and often no .module file at all until
/// modules are installed; every such application was therefore boot
/// scanned as a CMS it is not. The composer marker is the true identity
/// signal for the core case; a project with neither marker is not Drupal
/// and the detector yields without assertion.
/// </summary>
internal sealed class DrupalCms : ICmsDetector
{
    /// <summary>
    /// Multiline lets ^ and $ anchor on each line; Match returns only the first "name:" line, so
    /// with several manifests read together the earliest one names the report.
    /// </summary>
    private static readonly Regex Name = new(@"^name:\s*(.+)$", RegexOptions.Compiled | RegexOptions.Multiline);
    private static readonly Regex Type = new(@"^type:\s*(\w+)", RegexOptions.Compiled | RegexOptions.Multiline);

    public CmsReport Detect(CmsContext ctx)
    {
        var scan = ctx.Scan;
        // Drupal core — the recommended project, or core itself (when the
        // repo vendors drupal/core, the project file still names it).
        var composer = scan.Read("composer.json", cap: 16);
        // The composer markers are checked before any module manifest, so a site that also carries
        // modules reports "App", not a module type.
        if (composer.Contains("drupal/core-recommended", StringComparison.OrdinalIgnoreCase)
            || composer.Contains("drupal/core-composer-scaffold", StringComparison.OrdinalIgnoreCase)
            || composer.Contains("drupal/recommended-project", StringComparison.OrdinalIgnoreCase)
            || scan.Any("default.settings.php"))
        {
            return new CmsReport("Drupal", "App", new[] { "Drupal" }, new[]
            {
                new EntryPoint("sites/default/settings.php", "config", "Drupal settings")
            });
        }

        // The Any probe answers "not Drupal" without reading any manifest text.
        if (!scan.Any("*.info.yml")) return null;
        var info = scan.Read("*.info.yml", cap: 16);
        // Any one signal is enough. "Drupal" is matched case-sensitively, and a bare "type:" line
        // alone also qualifies.
        if (!info.Contains("core_version_requirement", StringComparison.Ordinal)
            && !info.Contains("Drupal", StringComparison.Ordinal)
            && !Type.IsMatch(info))
        {
            return null;
        }

        // With no "type:" line the kind defaults to "module". \w+ guarantees at least one
        // character, so type[0] cannot be out of range.
        var type = Type.Match(info) is { Success: true } m ? m.Groups[1].Value : "module";
        // Capitalises the first letter only, e.g. "theme" → "Theme".
        var display = char.ToUpperInvariant(type[0]) + type[1..];
        // Trim strips the trailing \r that .+ captures from CRLF files. A manifest without "name:"
        // is labelled by its kind.
        var name = Name.Match(info) is { Success: true } mm ? mm.Groups[1].Value.Trim() : display;
        var entries = new List<EntryPoint>
        {
            new("*.info.yml", "config", $"Drupal {type}: {name}")
        };
        if (scan.Any("*.module")) entries.Add(new("*.module", "bootstrap", "Drupal hooks"));
        if (scan.Any("*.services.yml")) entries.Add(new("*.services.yml", "config", "Service definitions"));
        if (scan.Any("*.routing.yml")) entries.Add(new("*.routing.yml", "route-file", "Route definitions"));
        return new CmsReport("Drupal", display, new[] { "Drupal" }, entries);
    }
}
