using NorlaRix.Core.Files;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;

namespace NorlaRix.Mcp.Payloads;

/// <summary>Payloads for the whole-project tree and the per-file relationship neighbourhood.</summary>
internal static class FilePayloads
{
    /// <summary>
    /// Zero hidden folders and an untruncated tree both become null, so the note and counts appear
    /// only when something was cut.
    /// </summary>
    internal static object TreeDto(ProjectFileTree t) => new
    {
        root = t.Root,
        files = t.FileCount,
        symbols = t.SymbolCount,
        foldersBelowDepth = t.FoldersBelowDepth == 0 ? (int?)null : t.FoldersBelowDepth,
        truncated = t.Truncated ? (bool?)true : null,
        note = t.Truncated ? "Folders below the requested depth are not listed. Pass 'subtree' to open one, or raise 'depth'." : null,
        children = t.Children.Select(NodeTreeDto),
    };

    /// <summary>
    /// Recurses through the tree; leaves get null children rather than an empty list, and files get
    /// no file count.
    /// </summary>
    internal static object NodeTreeDto(FileTreeNode n) => new
    {
        name = n.Name,
        path = n.RelativePath,
        directory = n.IsDirectory ? (bool?)true : null,
        language = n.Language,
        symbols = n.SymbolCount,
        files = n.IsDirectory ? (int?)n.FileCount : null,
        // Roles are listed only when there are counts to show.
        roles = n.Roles.Count == 0 ? null : n.Roles
            .OrderByDescending(r => r.Value).ThenBy(r => r.Key.ToString(), StringComparer.Ordinal)
            .ToDictionary(r => r.Key.ToString(), r => r.Value),
        role = n.IsDirectory ? null : RoleName(n.Role),
        foldersBelowDepth = n.FoldersBelowDepth == 0 ? (int?)null : n.FoldersBelowDepth,
        children = n.Children.Count == 0 ? null : n.Children.Select(NodeTreeDto),
    };

    // Call sites are opt-in; without the flag they are left out of the payload.
    internal static object FileRelDto(FileRelationships r, bool sites = false) => new
    {
        file = r.File,
        role = RoleName(r.Role),
        dependents = r.Dependents.Select(LinkDto),
        dependencies = r.Dependencies.Select(LinkDto),
        sites = sites ? r.Sites.Select(SiteDto) : null,
        sitesTruncated = sites && r.SitesTruncated ? (bool?)true : null,
    };

    /// <summary>
    /// Kind goes out as its enum name; the other fields pass through unchanged.
    /// </summary>
    internal static object SiteDto(RelationSite s) => new { line = s.Line, kind = s.Kind.ToString(), via = s.Via, otherFile = s.OtherFile, outgoing = s.Outgoing };

    /// <summary>
    /// Kind is derived from the role, so both are null together when the role is Unknown.
    /// </summary>
    internal static object LinkDto(FileLink l) => new
    {
        file = l.File,
        weight = l.Weight,
        via = l.Via,
        role = RoleName(l.Role),
        // The #354 vocabulary, so a dependency reads as the kind of concern its role stands for.
        kind = l.Role == SymbolRole.Plain ? null : NodeStyleCatalog.KindOf(l.Role),
    };

    /// <summary>
    /// Same Unknown-to-null rule as the other payload classes.
    /// </summary>
    private static string? RoleName(SymbolRole role) => role == SymbolRole.Plain ? null : role.ToString();
}
