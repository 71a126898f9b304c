/*
 * Classifies a repository as a full PrestaShop install or a single module. Install markers are
 * checked before any class scan. Otherwise, the first source file that declares a Module or
 * PaymentModule subclass becomes the module entry, provided it also mentions _PS_VERSION_ or a
 * config.xml is present. That entry is followed by the distinct hook names the same file
 * registers.
 */
using System.Text.RegularExpressions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Cms.PrestaShop;

/// <summary>PrestaShop app/module detection: settings.inc.php / defines.inc.php or a _PS_VERSION_ definition;
/// module .php extending Module with _PS_VERSION_ or config.xml, plus its registerHook calls.</summary>
internal sealed class PrestaShopCms : ICmsDetector
{
    /// <summary>
    /// Matches "class X extends Module" or "class X extends PaymentModule"; group 1 is the class
    /// name.
    /// </summary>
    private static readonly Regex Module =
        new(@"class\s+(\w+)\s+extends\s+(?:Payment|)Module\b", RegexOptions.Compiled);
    /// <summary>
    /// Group 2 is the hook name; the backreference makes the closing quote match the opening one.
    /// </summary>
    private static readonly Regex Hook =
        new(@"(?:registerHook|->registerHook)\s*\(\s*(['""])([^'""]+)\1", RegexOptions.Compiled);

    public CmsReport? Detect(CmsContext ctx)
    {
        var scan = ctx.Scan;
        var php = ctx.SourceFiles;
        if (
            scan.Any("settings.inc.php")
            || scan.Any("defines.inc.php")
            || php.Any(f =>
                f.Text.Contains("define('_PS_VERSION_'", StringComparison.Ordinal)
                || f.Text.Contains("define(\"_PS_VERSION_\"", StringComparison.Ordinal)
            )
        )
            return new CmsReport(
                "PrestaShop",
                "App",
                ["PrestaShop"],
                [new EntryPoint("config/settings.inc.php", "config", "PrestaShop configuration")]
            );

        foreach (var f in php)
        {
            var m = Module.Match(f.Text);
            if (!m.Success)
                continue;
            // A file with a matching class but neither condition is skipped, and the next file is
            // tried.
            if (f.Text.Contains("_PS_VERSION_", StringComparison.Ordinal) || scan.Any("config.xml"))
            {
                List<EntryPoint> entries = [new EntryPoint(f.Path, "module", "PrestaShop module: " + m.Groups[1].Value)];
                if (scan.Any("config.xml"))
                    entries.Add(new EntryPoint("config.xml", "config", "Module manifest"));
                var seen = new HashSet<string>(StringComparer.Ordinal);
                // Hooks are deduplicated by name and added only while the list holds fewer than 20
                // entries, so the report has at most 20 entry points.
                foreach (Match h in Hook.Matches(f.Text))
                    if (seen.Add(h.Groups[2].Value) && entries.Count < 20)
                        entries.Add(new EntryPoint(f.Path, "hook", "hook: " + h.Groups[2].Value));
                return new CmsReport("PrestaShop", "Module", ["PrestaShop"], entries);
            }
        }

        return null;
    }
}
