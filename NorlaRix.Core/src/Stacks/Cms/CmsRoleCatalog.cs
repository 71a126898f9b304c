/*
 * Static lookup tables that give, per CMS name, the architectural role a symbol takes from the
 * base class or interface it extends. They also list which file basenames and directory names
 * count as lifecycle hooks or theme templates. All four tables are keyed by CMS name with a
 * case-insensitive comparer, so "magento" and "Magento" reach the same entry. Each public lookup
 * is a single TryGetValue that falls back to a shared empty instance, so an unrecognised CMS needs
 * no special case. The tables are built once at type initialisation and are only read afterwards.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Cms;

/// <summary>Maps a CMS base class / interface short name to the architectural role of the symbols extending it, and
/// lists the CMS's lifecycle/hook files.</summary>
internal static class CmsRoleCatalog
{
    /// <summary>
    /// Fallback for For when a CMS has no role map. It uses the same ordinal comparer as the
    /// populated maps, so a lookup on it follows the same rules and simply never finds a key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SymbolRole> Empty =
        new Dictionary<string, SymbolRole>(StringComparer.Ordinal);

    /// <summary>
    /// Shared empty fallback for the three file and directory lookups. Its case-insensitive
    /// comparer matches that of the populated sets.
    /// </summary>
    private static readonly IReadOnlySet<string> NoFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>base/interface short name → role, per CMS.</summary>
    private static readonly Dictionary<string, IReadOnlyDictionary<string, SymbolRole>> Maps =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Magento"] = new Dictionary<string, SymbolRole>(StringComparer.Ordinal)
            {
                // controllers
                ["Action"] = SymbolRole.Controller,
                ["AbstractAction"] = SymbolRole.Controller,
                ["ActionInterface"] = SymbolRole.Controller,
                ["HttpGetActionInterface"] = SymbolRole.Controller,
                ["HttpPostActionInterface"] = SymbolRole.Controller,
                ["HttpPutActionInterface"] = SymbolRole.Controller,
                ["HttpDeleteActionInterface"] = SymbolRole.Controller,
                // components (layout/UI)
                ["Template"] = SymbolRole.Component,
                ["AbstractBlock"] = SymbolRole.Component,
                ["Container"] = SymbolRole.Component,
                ["Generic"] = SymbolRole.Component,
                ["Extended"] = SymbolRole.Component,
                ["Tabs"] = SymbolRole.Component,
                ["Multiselect"] = SymbolRole.Component,
                ["ArgumentInterface"] = SymbolRole.Component,
                // entities (data models)
                ["AbstractModel"] = SymbolRole.Entity,
                ["AbstractExtensibleModel"] = SymbolRole.Entity,
                // repositories
                ["AbstractDb"] = SymbolRole.Repository,
                ["AbstractCollection"] = SymbolRole.Repository,
                ["AbstractResource"] = SymbolRole.Repository,
                // helpers
                ["AbstractHelper"] = SymbolRole.Helper,
                // middleware / event observers
                ["ObserverInterface"] = SymbolRole.Middleware,
                // lifecycle / migrations
                ["InstallSchemaInterface"] = SymbolRole.Lifecycle,
                ["UpgradeSchemaInterface"] = SymbolRole.Lifecycle,
                ["InstallDataInterface"] = SymbolRole.Lifecycle,
                ["UpgradeDataInterface"] = SymbolRole.Lifecycle,
                ["UninstallInterface"] = SymbolRole.Lifecycle,
                ["Recurring"] = SymbolRole.Lifecycle,
                ["DataPatchInterface"] = SymbolRole.Lifecycle,
                ["SchemaPatchInterface"] = SymbolRole.Lifecycle,
                ["PatchInterface"] = SymbolRole.Lifecycle,
                ["PatchRevertableInterface"] = SymbolRole.Lifecycle,
            },
            ["WordPress"] = new Dictionary<string, SymbolRole>(StringComparer.Ordinal)
            {
                ["WP_Widget"] = SymbolRole.Component,
                ["WP_REST_Controller"] = SymbolRole.Controller,
                ["WP_List_Table"] = SymbolRole.Controller,
                ["WP_Customize_Control"] = SymbolRole.Component,
                ["WP_Customize_Section"] = SymbolRole.Component,
                ["WP_Customize_Panel"] = SymbolRole.Component,
            },
        };

    /// <summary>Lifecycle/hook files per CMS (lower-case basenames or case-insensitive).</summary>
    private static readonly Dictionary<string, IReadOnlySet<string>> LifecycleFiles =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Magento"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "registration.php" },
            ["WordPress"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "uninstall.php" },
        };

    /// <summary>WordPress theme-template basenames: a repo holding WP core + one of these is a theme/app, not a
    /// plugin.</summary>
    private static readonly Dictionary<string, IReadOnlySet<string>> TemplateFiles =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["WordPress"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "index.php",
                "front-page.php",
                "home.php",
                "single.php",
                "singular.php",
                "page.php",
                "archive.php",
                "category.php",
                "tag.php",
                "taxonomy.php",
                "author.php",
                "date.php",
                "search.php",
                "404.php",
                "attachment.php",
                "comments.php",
                "searchform.php",
                "header.php",
                "footer.php",
                "sidebar.php",
                "embed.php",
                "privacy-policy.php",
            },
        };

    /// <summary>WordPress theme-template directories (a CMS-specific convention, mirroring TemplateFiles).</summary>
    private static readonly Dictionary<string, IReadOnlySet<string>> TemplateDirs =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["WordPress"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "template-parts",
                "templates",
                "partials",
                "parts",
                "patterns",
            },
        };

    /// <summary>
    /// Returns the base-name → role map for a CMS. The CMS name is matched case-insensitively, but
    /// base names inside the map are ordinal. So For("magento")["AbstractModel"] gives Entity,
    /// while "abstractmodel" is not a key. An unknown CMS such as "Drupal" gets the empty map, and
    /// a null name throws, as Dictionary.TryGetValue does on a null key.
    /// </summary>
    public static IReadOnlyDictionary<string, SymbolRole> For(string cms)
    {
        return Maps.TryGetValue(cms, out var m) ? m : Empty;
    }

    /// <summary>
    /// Lifecycle and hook basenames for a CMS, checked case-insensitively. For WordPress,
    /// "Uninstall.PHP" is in the set; a CMS without an entry gets the empty set.
    /// </summary>
    public static IReadOnlySet<string> LifecycleFilesFor(string cms)
    {
        return LifecycleFiles.TryGetValue(cms, out var s) ? s : NoFiles;
    }

    /// <summary>
    /// Theme-template basenames exist only for WordPress, so TemplateFilesFor("Magento") returns
    /// the empty set and every Contains on it is false.
    /// </summary>
    public static IReadOnlySet<string> TemplateFilesFor(string cms)
    {
        return TemplateFiles.TryGetValue(cms, out var s) ? s : NoFiles;
    }

    /// <summary>
    /// Theme-template directory names, with the same fallback as TemplateFilesFor. For WordPress,
    /// "template-parts" and "Template-Parts" both match.
    /// </summary>
    public static IReadOnlySet<string> TemplateDirsFor(string cms)
    {
        return TemplateDirs.TryGetValue(cms, out var s) ? s : NoFiles;
    }
}
