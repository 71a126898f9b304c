/*
 * Builds one Feature Groups card from a list of file rows. Each of three entry points (a named
 * feature, the shared bucket and the unassigned bucket) supplies a key, a palette style and a
 * subtitle to one private constructor. That constructor fills the display properties and passes
 * the rows and scope to the base SetRows. It then summarises the rows SetRows returns into at most
 * four folder chips.
 */
using NorlaRix.Desktop.Views;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorlaRix.Desktop.ViewModels.Pages
{
    /// <summary>
    /// One card on the Feature Groups screen — a product capability, the files shared by
    /// most features, or the honest "this didn't belong anywhere" bucket.
    /// </summary>
    public sealed class FeatureGroupViewModel : PagedSectionViewModel
    {
        /// <summary>
        /// The key is "feature:" plus the name, and the card's colour comes from the palette by
        /// ordinal.
        /// </summary>
        public FeatureGroupViewModel(string name, int ordinal,
            IReadOnlyList<ArchFileRowViewModel> files, AppScopeFilter scope)
            : this("feature:" + name, name, Controls.NodePalette.Feature(ordinal),
                "A user-facing capability. Its files were reached from the domain nouns grouped under it " +
                "— hover a file in the diagram to see which one put it here.", files, scope) { }

        /// <summary>
        /// Uses the fixed key "feature:Shared" and a dedicated palette style instead of an ordinal
        /// colour.
        /// </summary>
        public static FeatureGroupViewModel Shared(IReadOnlyList<ArchFileRowViewModel> files, AppScopeFilter scope) =>
            new("feature:Shared", "Shared", Controls.NodePalette.SharedFeature,
                "Used by more than half the features, so it belongs to none of them — utilities, base types, " +
                "crosscutting concerns. Nothing decided this but the dependency graph.", files, scope);

        public static FeatureGroupViewModel Unassigned(IReadOnlyList<ArchFileRowViewModel> files, AppScopeFilter scope) =>
            new(UnassignedKey, "Not in a feature", Controls.NodePalette.Style("File"),
                "No feature's domain nouns reach these files. That is normal for infrastructure, " +
                "configuration and plumbing — and it is also where a missed capability would show up.", files, scope);

        /// <summary>
        /// Unlike the other two keys, this one has no "feature:" prefix.
        /// </summary>
        public const string UnassignedKey = "files:unassigned";

        private FeatureGroupViewModel(string key, string name, Controls.NodePalette.KindStyle style, string subtitle,
            IReadOnlyList<ArchFileRowViewModel> files, AppScopeFilter scope)
        {
            Key = key;
            Name = name;
            Fill = style.Fill;
            Accent = style.Border;
            Icon = style.Glyph;
            Title = name;
            ShortTitle = name;
            Subtitle = subtitle;
            // Chips are built from the rows SetRows returns, not from the raw list, so they count
            // only the rows it keeps under the scope and the DropAndCount policy.
            FolderChips = SummariseFolders(SetRows(files, f => f.SearchText, scope, NoFilePolicy.DropAndCount));
        }

        public override string Key { get; }
        public string Name { get; }

        /// <summary>
        /// Empty folders are skipped, and folders that differ only in case are merged under the
        /// first spelling seen. For example, Data, data and UI give Data (2) then UI (1). Folders
        /// with equal counts are ordered by name.
        /// </summary>
        private static IReadOnlyList<FolderChipViewModel> SummariseFolders(IReadOnlyList<ArchFileRowViewModel> files) =>
            files.Select(f => f.Folder)
                .Where(d => d.Length > 0)
                .GroupBy(d => d, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Take(4)
                .Select(g => new FolderChipViewModel(g.Key, g.Count()))
                .ToList();
    }
}
