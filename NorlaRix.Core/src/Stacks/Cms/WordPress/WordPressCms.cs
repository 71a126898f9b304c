/*
 * Identifies a WordPress site, plugin or theme, in that priority, and lists its entry points. Site
 * sentinels end detection at once. Otherwise the first PHP file with a plugin header wins, and
 * only then is style.css checked for a theme header. Plugin and theme reports are filled with
 * activation hooks, shortcodes and action/filter hooks from all PHP files. Every report adds
 * WooCommerce to the frameworks when any PHP file mentions it.
 */
using System.Text.RegularExpressions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Cms.WordPress;

/// <summary>WordPress plugin/theme/site detection: root sentinels, a "Plugin Name:"/"Theme Name:" header, and
/// hooks/shortcode registrations.</summary>
internal sealed class WordPressCms : ICmsDetector
{
    /// <summary>
    /// Captures the rest of the header line, since . does not match a newline; the value is trimmed
    /// when used.
    /// </summary>
    private static readonly Regex PluginHeader =
        new(@"Plugin Name:\s*(.+)", RegexOptions.Compiled);
    private static readonly Regex ThemeHeader = new(@"Theme Name:\s*(.+)", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is "action" or "filter" and group 3 is the hook name; \2 makes the closing quote
    /// match the opening one.
    /// </summary>
    private static readonly Regex AddAction =
        new(@"add_(action|filter)\s*\(\s*(['""])([^'""]+)\2", RegexOptions.Compiled);
    private static readonly Regex Activation =
        new(@"register_(activation|deactivation|uninstall)_hook", RegexOptions.Compiled);
    private static readonly Regex Shortcode =
        new(@"add_shortcode\s*\(\s*(['""])([^'""]+)\1", RegexOptions.Compiled);

    /// <summary>
    /// Maps each template-loading function to a short template name, e.g. get_sidebar to "sidebar".
    /// </summary>
    public ReferenceVocabulary References { get; } = new()
    {
        TemplateLoaders = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["get_header"] = "header",
            ["get_footer"] = "footer",
            ["get_sidebar"] = "sidebar",
            ["get_search_form"] = "searchform",
            ["get_template_part"] = "",
        },
    };

    public CmsReport? Detect(CmsContext ctx)
    {
        var scan = ctx.Scan;
        var php = ctx.SourceFiles;
        if (
            scan.Any("wp-config.php")
            || scan.Any("wp-load.php")
            || scan.Any("wp-settings.php")
            || scan.Any("wp-blog-header.php")
        )
            return new CmsReport(
                "WordPress",
                "App",
                Fw(HasWoo(php)),
                [new EntryPoint("wp-config.php", "config", "WordPress site configuration")]
            );

        // Plugin: a PHP file with a "Plugin Name:" header.
        foreach (var f in php)
        {
            // Only the first 2,000 characters are searched, so a "Plugin Name:" deep in a file
            // does not make it a plugin. For example, " * Plugin Name: Acme Forms" yields
            // "WordPress plugin: Acme Forms".
            var head = f.Text.Length > 2_000 ? f.Text[..2_000] : f.Text;
            var m = PluginHeader.Match(head);
            if (!m.Success)
                continue;
            List<EntryPoint> entries = [new EntryPoint(f.Path, "plugin", "WordPress plugin: " + m.Groups[1].Value.Trim())];
            CollectHooks(php, entries);
            return new CmsReport("WordPress", "Plugin", Fw(HasWoo(php)), entries);
        }

        // Theme: style.css with "Theme Name:" (+ functions.php).
        if (scan.Any("style.css"))
        {
            var m = ThemeHeader.Match(scan.Read("style.css", 16));
            if (m.Success)
            {
                List<EntryPoint> entries = [new EntryPoint("style.css", "theme", "WordPress theme: " + m.Groups[1].Value.Trim())];
                if (scan.Any("functions.php"))
                    entries.Add(new EntryPoint("functions.php", "bootstrap", "Theme functions"));
                CollectHooks(php, entries);
                return new CmsReport("WordPress", "Theme", Fw(HasWoo(php)), entries);
            }
        }

        return null;
    }

    /// <summary>
    /// Dedup keys differ by kind: activation hooks are keyed per kind and file, while shortcodes
    /// and action/filter hooks are keyed per name across all files. The size check runs before each
    /// file and before each add_action/add_filter match. So activation and shortcode matches in the
    /// current file are still added after the list passes 20.
    /// </summary>
    private static void CollectHooks(IReadOnlyList<ScannedFile> phpFiles, List<EntryPoint> entries)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var f in phpFiles)
        {
            if (entries.Count > 20)
                break;
            foreach (Match m in Activation.Matches(f.Text))
                if (seen.Add("act:" + m.Groups[1].Value + f.Path))
                    entries.Add(new EntryPoint(f.Path, "registration", "register_" + m.Groups[1].Value + "_hook"));
            foreach (Match m in Shortcode.Matches(f.Text))
                if (seen.Add("sc:" + m.Groups[2].Value))
                    entries.Add(new EntryPoint(f.Path, "hook", "[shortcode] " + m.Groups[2].Value));
            foreach (Match m in AddAction.Matches(f.Text))
            {
                if (entries.Count > 20)
                    break;
                if (seen.Add("h:" + m.Groups[3].Value))
                    entries.Add(new EntryPoint(f.Path, "hook", m.Groups[1].Value + ": " + m.Groups[3].Value));
            }
        }
    }

    private static bool HasWoo(IReadOnlyList<ScannedFile> phpFiles)
    {
        // Plain ordinal substring test over all PHP files for "WooCommerce" or "wc_get_".
        return phpFiles.Any(f =>
            f.Text.Contains("WooCommerce", StringComparison.Ordinal)
            || f.Text.Contains("wc_get_", StringComparison.Ordinal)
        );
    }

    private static IReadOnlyList<string> Fw(bool woo)
    {
        return woo ? ["WordPress", "WooCommerce"] : ["WordPress"];
    }
}
