/*
 * Decides whether a scanned repository is a Joomla site or a Joomla extension. A root
 * configuration.php mentioning JConfig is checked first and wins. Otherwise the type attribute of
 * an XML extension manifest becomes the report's role. Null means neither check matched.
 */
using System.Text.RegularExpressions;

namespace NorlaRix.Core.Stacks.Cms.Joomla;

/// <summary>
/// Joomla detector. Distinguishes a runtime install (root <c>configuration.php</c>) from
/// a Joomla extension (component / module / plugin / template), which is an installable app.
/// </summary>
internal sealed class JoomlaCms : ICmsDetector
{
    /// <summary>
    /// Captures the word in the type attribute of the first extension element, for example "plugin"
    /// from type="plugin".
    /// </summary>
    private static readonly Regex Extension = new(
        @"<extension[^>]*\btype=""(\w+)""",
        RegexOptions.Compiled);

    public CmsReport? Detect(CmsContext ctx)
    {
        RepoScan scan = ctx.Scan;

        // The file must both exist and contain JConfig.
        if (scan.Any("configuration.php")
            && scan.Read("configuration.php").Contains("JConfig"))
        {
            return new CmsReport(
                Cms: "Joomla",
                Role: "App",
                Frameworks: ["Joomla"],
                EntryPoints: [new EntryPoint("configuration.php", "config", "Joomla configuration")]);
        }

        if (!scan.Any("*.xml"))
        {
            return null;
        }

        string xml = scan.Read("*.xml");
        Match match = Extension.Match(xml);
        if (!match.Success)
        {
            return null;
        }

        string kind = match.Groups[1].Value;
        // Capitalises the captured type, so "module" becomes "Module"; \w+ guarantees kind[0]
        // exists.
        string role = char.ToUpperInvariant(kind[0]) + kind[1..];

        return new CmsReport(
            Cms: "Joomla",
            Role: role,
            Frameworks: ["Joomla"],
            EntryPoints: [new EntryPoint("*.xml", "config", $"Joomla {kind} manifest")]);
    }
}
