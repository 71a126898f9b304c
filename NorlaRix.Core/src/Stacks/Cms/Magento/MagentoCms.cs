/*
 * Decides whether a scanned repository is a whole Magento application or a single module or theme,
 * returning a report with entry points, or null. Application signals are checked first and win
 * outright. Only without them does the module/theme path run, and that path requires
 * registration.php.
 */
using System.Text.RegularExpressions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Cms.Magento;

/// <summary>Magento 2 app/module/theme detection: bin/magento, composer magento/*-edition, registration.php +
/// etc/module.xml / theme.xml / di.xml.</summary>
internal sealed class MagentoCms : ICmsDetector
{
    private static readonly Regex ModuleName = new("<module\\s+name=\"([^\"]+)\"", RegexOptions.Compiled);

    public CmsReport? Detect(CmsContext ctx)
    {
        var scan = ctx.Scan;
        var composerJson = scan.Read("composer.json", 16);
        // Any one signal suffices: a bin/magento file on disk under the scan root, a scan hit for
        // "magento", or a composer.json naming one of the three edition packages.
        if (
            File.Exists(Path.Combine(scan.Root, "bin", "magento"))
            || scan.Any("magento")
            || composerJson.Contains("magento/product-community-edition", StringComparison.OrdinalIgnoreCase)
            || composerJson.Contains("magento/project-community-edition", StringComparison.OrdinalIgnoreCase)
            || composerJson.Contains("magento/product-enterprise-edition", StringComparison.OrdinalIgnoreCase)
        )
            return new CmsReport("Magento", "App", ["Magento"], [new EntryPoint("bin/magento", "cli", "Magento application")]);

        if (!scan.Any("registration.php"))
            return null;
        var reg = scan.Read("registration.php", 16);
        // The THEME and MODULE markers are matched case-sensitively. When both theme and module
        // evidence exist, the report type is Theme.
        bool isTheme = reg.Contains("THEME", StringComparison.Ordinal) || scan.Any("theme.xml");
        bool isModule = reg.Contains("MODULE", StringComparison.Ordinal) || scan.Any("module.xml");
        if (!isTheme && !isModule)
            return null;
        var type = isTheme ? "Theme" : "Module";
        // The name comes from <module name="..."> in module.xml; without it the type word is used,
        // giving e.g. "Magento module: Module".
        var m = ModuleName.Match(scan.Read("module.xml", 16));
        var name = m.Success ? m.Groups[1].Value : type;

        List<EntryPoint> entries =
        [
            new EntryPoint("registration.php", "registration", $"Magento {type.ToLowerInvariant()}: {name}"),
        ];
        // Entry paths are fixed etc/ paths, not the location where the scan found the file.
        if (scan.Any("module.xml"))
            entries.Add(new EntryPoint("etc/module.xml", "config", "Module declaration"));
        if (scan.Any("di.xml"))
            entries.Add(new EntryPoint("etc/di.xml", "config", "Dependency injection"));
        return new CmsReport("Magento", type, ["Magento"], entries);
    }
}
