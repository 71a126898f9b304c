using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships.Roles;
using NorlaRix.Desktop.Controls;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// One card on the Architecture view: every file whose symbols carry a given
/// <see cref="SymbolRole"/> — every controller, every repository, and so on.
/// </summary>
public sealed class RoleGroupViewModel : PagedSectionViewModel
{
    /// <summary>The group for files none of whose symbols carries a recognised role.</summary>
    public const string OtherKey = "role:Plain";

    /// <summary>
    /// Keys of the two file-class groups with no symbol role behind them — test
    /// files and generated files. They are built with <see cref="ForFileClass"/>.
    /// </summary>
    public const string TestsKey = "files:test";
    /// <summary>
    /// These keys use a "files:" prefix rather than "role:", so they cannot clash with a
    /// role-derived key.
    /// </summary>
    public const string GeneratedKey = "files:generated";

    public RoleGroupViewModel(
        SymbolRole role,
        IReadOnlyList<ArchFileRowViewModel> files,
        AppScopeFilter scope)
        : this(
            key: "role:" + role,
            name: RoleCatalog.Label(role),
            glyph: NodePalette.Style(role).Glyph,
            subtitle: DescriptionFor(role),
            role: role,
            files,
            scope)
    {
    }

    /// <summary>
    /// A synthetic group with no symbol behind it: the file-class split
    /// (test / generated). The role is left at its zero value.
    /// </summary>
    public static RoleGroupViewModel ForFileClass(
        string key,
        string name,
        string glyph,
        string subtitle,
        IReadOnlyList<ArchFileRowViewModel> files,
        AppScopeFilter scope)
        => new(key, name, glyph, subtitle, default, files, scope);

    /// <summary>
    /// Both the public constructor and ForFileClass funnel into this one.
    /// </summary>
    private RoleGroupViewModel(
        string key,
        string name,
        string glyph,
        string subtitle,
        SymbolRole role,
        IReadOnlyList<ArchFileRowViewModel> files,
        AppScopeFilter scope)
    {
        Role = role;
        Name = name;
        Key = key;

        // For a file-class group this style is the zero-value role's style, whatever glyph was
        // passed in.
        var style = NodePalette.Style(role);
        Fill = style.Fill;
        Accent = style.Border;
        Icon = glyph;
        Title = name;
        ShortTitle = name;
        Subtitle = subtitle;

        // Folder chips are built from the post-scope rows SetRows returns, so their counts match
        // the card's rows before any search. Rows with no file are dropped and counted, as
        // NoFilePolicy.DropAndCount names.
        FolderChips = SummariseFolders(SetRows(files, f => f.SearchText, scope, NoFilePolicy.DropAndCount));
    }

    public override string Key { get; }

    public SymbolRole Role { get; }

    public string Name { get; }

    /// <summary>
    /// A line about what belongs in the group — the card subtitle.
    /// </summary>
    private static string DescriptionFor(SymbolRole role) => role switch
    {
        SymbolRole.Controller => "Handles requests or user actions — API endpoints, framework controllers, MVVM view-models.",
        SymbolRole.Service => "Application / domain logic. Orchestrates other code and talks to data.",
        SymbolRole.Repository => "Persistence — reads or writes the database / storage seam.",
        SymbolRole.Entity => "A stored data model — an ORM entity, a table-backed class.",
        SymbolRole.Component => "A UI view: a window, a screen, a .vue / .tsx / .svelte component.",
        SymbolRole.Template => "The markup half of a view (Blade, Twig, .axaml, Angular HTML) — presentation only.",
        SymbolRole.Store => "Front-end or view state — a Redux / Zustand / Pinia store, a React Context.",
        SymbolRole.Entry => "Where the app starts — the mount, the HTML shell, a bootstrap file.",
        SymbolRole.Routing => "The route config that maps URLs to views.",
        SymbolRole.Middleware => "Intercepts the request pipeline — guards, filters, interceptors.",
        SymbolRole.Helper => "A stateless utility.",
        SymbolRole.Lifecycle => "A CMS add-on's install / uninstall / setup script — the host runs it, not app code.",
        _ => "Ordinary code with no special architectural role.",
    };

    /// <summary>
    /// Up to four of the group's most common folders, each with how many of this
    /// group's files it holds.
    /// </summary>
    private static IReadOnlyList<FolderChipViewModel> SummariseFolders(
        IReadOnlyList<ArchFileRowViewModel> files)
        => files
            .Select(f => f.Folder)
            .Where(d => d.Length > 0)
            .GroupBy(d => d, System.StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, System.StringComparer.OrdinalIgnoreCase)
            .Take(4)
            .Select(g => new FolderChipViewModel(g.Key, g.Count()))
            .ToList();
}
