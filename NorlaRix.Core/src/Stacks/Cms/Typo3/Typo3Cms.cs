/*
 * Reports a TYPO3 application when composer.json names a core package or a LocalConfiguration.php
 * or PackageStates.php is found. Otherwise it reports a TYPO3 extension when ext_emconf.php is
 * present, and null when it is not.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Cms.Typo3;

/// <summary>TYPO3 app/extension detection: typo3/* composer deps, LocalConfiguration.php or PackageStates.php;
/// or ext_emconf.php + the extension's ext_localconf.php.</summary>
internal sealed class Typo3Cms : ICmsDetector
{
    public CmsReport? Detect(CmsContext ctx)
    {
        var scan = ctx.Scan;
        var composerJson = scan.Read("composer.json", 16);
        // The app entry point is always typo3conf/LocalConfiguration.php, even when detection came
        // from composer.json or PackageStates.php.
        if (
            composerJson.Contains("typo3/cms-base", StringComparison.OrdinalIgnoreCase)
            || composerJson.Contains("typo3/minimal", StringComparison.OrdinalIgnoreCase)
            || scan.Any("LocalConfiguration.php")
            || scan.Any("PackageStates.php")
        )
            return new CmsReport(
                "TYPO3",
                "App",
                ["TYPO3"],
                [new EntryPoint("typo3conf/LocalConfiguration.php", "config", "TYPO3 configuration")]
            );

        if (!scan.Any("ext_emconf.php"))
            return null;

        List<EntryPoint> entries = [new EntryPoint("ext_emconf.php", "config", "TYPO3 extension manifest")];
        // ext_localconf.php is optional; without it the extension report holds only the manifest
        // entry.
        if (scan.Any("ext_localconf.php"))
            entries.Add(new EntryPoint("ext_localconf.php", "bootstrap", "Extension bootstrap"));
        return new CmsReport("TYPO3", "Extension", ["TYPO3"], entries);
    }
}
