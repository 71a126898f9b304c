namespace NorlaRix.Core.Stacks.Cms;

/// <summary>
/// The host CMS's own API surface, as seen from module code: WordPress hooks and
/// model bases, Magento action/observer contracts, Drupal plugin types, Joomla MVC
/// bases, PrestaShop controller bases, TYPO3 extbase base classes.
///
/// These are marker tables — "does this module grip the CMS" is an inference from
/// the identifiers it actually touches, not a manifest field.
///
/// Bare prefix markers (<c>wp_</c>, <c>esc_</c>, <c>Drupal</c>) over-match on purpose.
/// </summary>
public static class CmsPlatform
{
    /// <summary>Is this CMS one the platform knows how to read?</summary>
    public static bool Has(string cms) => cms is not null && Markers.ContainsKey(cms);

    /// <summary>Is <paramref name="name"/> part of <paramref name="cms"/>'s framework?</summary>
    public static bool IsFrameworkRef(string cms, string name)
    {
        // An empty name or an unknown CMS is never a framework reference; the CMS key is matched
        // ignoring case, since the dictionary uses OrdinalIgnoreCase.
        if (name.Length == 0 || !Markers.TryGetValue(cms, out var m)) return false;
        // Exact names and prefixes are both case-sensitive, so "WP_Widget" matches but "wp_widget"
        // does not; a prefix such as "Magento" also claims any identifier merely starting with it.
        return m.Names.Contains(name) || Array.Exists(m.Prefixes, p => name.StartsWith(p, StringComparison.Ordinal));
    }

    /// <summary>
    /// Maps each CMS to the exact identifiers it owns plus the name prefixes it owns. Some names
    /// sit under more than one CMS ("AdminController" under Joomla and PrestaShop,
    /// "AbstractRepository" under Magento and TYPO3), so a match says only that the name belongs to
    /// that CMS, not that no other CMS claims it. Generic names like "Action", "Value" or "Module"
    /// match any identifier spelled that way.
    /// </summary>
    private static readonly Dictionary<string, (IReadOnlySet<string> Names, string[] Prefixes)> Markers =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // ----- WordPress ----------------------------------------------------
            ["WordPress"] = (Set(
            [
                // hooks & actions (global functions)
                "add_action", "add_filter", "do_action", "apply_filters",
                "remove_action", "remove_filter",
                "register_activation_hook", "register_deactivation_hook", "register_uninstall_hook",
                "register_post_type", "register_taxonomy", "register_block_type", "register_rest_route",
                "add_shortcode", "add_meta_box", "add_menu_page", "add_submenu_page", "add_options_page",
                "wp_enqueue_script", "wp_enqueue_style", "wp_register_script", "wp_register_style",
                "get_header", "get_footer", "get_sidebar", "get_template_part", "get_search_form",
                "load_template", "locate_template",
                "have_posts", "the_post", "the_content", "the_title",
                "load_plugin_textdomain", "plugin_dir_path", "plugin_dir_url", "plugins_url",
                "get_stylesheet_uri", "get_option", "update_option", "add_option", "delete_option",
                "get_post", "get_posts", "wp_insert_post",
                "wp_nonce_field", "wp_verify_nonce", "current_user_can", "wp_die",
                // model / extension bases
                "WP_Widget", "WP_List_Table", "WP_REST_Controller", "WP_Query", "WP_Error",
                "Walker", "WP_CLI",
            ]), ["wp_", "esc_", "sanitize_", "get_the_", "register_"]),

            // ----- Magento 2 ----------------------------------------------------
            ["Magento"] = (Set(
            [
                // abstract bases
                "AbstractModel", "AbstractDb", "AbstractCollection", "AbstractResource",
                "AbstractResourceModel", "AbstractHelper", "AbstractRepository", "AbstractBlock",
                "AbstractExtensibleObject", "AbstractExtensibleModel", "AbstractModifier",
                "AbstractFieldArray", "AbstractFilter",
                // common magento types
                "Action", "Template", "DataObject", "SearchResults", "Field", "Column", "Command",
                // widely-implemented contracts
                "Value", "Context", "ScopeConfigInterface", "StoreManagerInterface", "ObjectManager",
                "Registrar", "ComponentRegistrar",
            ]), ["Magento"]),

            // ----- Drupal -------------------------------------------------------
            ["Drupal"] = (Set(
            [
                "ControllerBase", "FormBase", "ConfigFormBase", "ContentEntityBase", "ConfigEntityBase",
                "PluginBase", "BlockBase", "WidgetBase", "FormatterBase",
                "EntityForm", "FieldItemBase",
            ]), ["Drupal", "drupal_"]),

            // ----- Joomla --------------------------------------------------------
            ["Joomla"] = (Set(
            [
                "BaseController", "BaseModel", "BaseDatabaseModel", "AdminController",
                "ListModel", "FormModel", "AdminModel", "HtmlView", "AbstractView",
                "CMSPlugin", "JFactory", "JControllerLegacy",
            ]), ["Joomla", "JController", "JModel", "JView"]),

            // ----- PrestaShop ----------------------------------------------------
            ["PrestaShop"] = (Set(
            [
                "Module", "ModuleFrontController", "ModuleAdminController", "ObjectModel",
                "Controller", "FrontController", "AdminController", "PaymentModule", "Tab",
                "Tools", "Configuration", "Db",
            ]), ["PrestaShop"]),

            // ----- TYPO3 ---------------------------------------------------------
            ["TYPO3"] = (Set(
            [
                "ActionController", "AbstractController", "AbstractEntity", "Repository",
                "AbstractPlugin", "AbstractViewHelper", "AbstractModule", "AbstractRepository",
            ]), ["TYPO3"]),
        };

    /// <summary>
    /// Builds a case-sensitive set, so lookups must use the exact spelling listed.
    /// </summary>
    private static IReadOnlySet<string> Set(params string[] names)
        => new HashSet<string>(names, StringComparer.Ordinal);
}
