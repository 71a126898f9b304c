/*
 * Turns the Checks page's item panels and rows into controls by forwarding each request to a
 * Templates builder. Only the blind-spot row is assembled here, from the blind spot's title and
 * reason.
 */
using Avalonia.Controls;
using Avalonia.Media;
using NorlaRix.Core.Advice;
using NorlaRix.Desktop.ViewModels.Pages;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

/// <summary>The Checks page's item panels and rows, each handed to the part that builds it.</summary>
public partial class ImproveChecksView
{
    /// <summary>
    /// Each builder takes a service provider and returns object; null! is passed as the provider
    /// and the result is cast, so a builder returning another type throws InvalidCastException.
    /// </summary>
    private static Panel CreateCategoryItemsPanel() => (Panel)Templates.BuildCategoryItemsPanel(null!);

    private static Control CreateCategoryItem(AdviceCategoryViewModel category) => (Control)Templates.BuildCategoryItem(null!);

    private static Control CreateGuidanceStepItem(string step) => (Control)Templates.BuildGuidanceStepItem(null!);

    /// <summary>
    /// Built afresh on every call; nothing is cached here.
    /// </summary>
    private static Panel CreateFindingsItemsPanel() => (Panel)Templates.BuildFindingsItemsPanel(null!);

    private static Control CreateFindingItem(AdviceFindingViewModel finding) => (Control)Templates.BuildFindingItem(null!);

    private static Control CreateSkipItem(AdviceSkipViewModel skip) => (Control)Templates.BuildSkipItem(null!);

    private static Control CreateDismissalItem(AdviceDismissalViewModel dismissal) => (Control)Templates.BuildDismissalItem(null!);

    /// <summary>Something no check looks at: its title, and why.</summary>
    private static Control CreateBlindSpotItem(AdviceBlindSpot blindSpot) => new StackPanel
    {
        Spacing = 2,
        Margin = new Avalonia.Thickness(0, 0, 0, 8),
        Children =
        {
            new TextBlock { Text = blindSpot.Title, FontSize = 12, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
            new TextBlock { Text = blindSpot.Reason, Classes = { "muted" }, FontSize = 11, TextWrapping = TextWrapping.Wrap },
        },
    };

    private partial class Templates
    {
        /// <summary>One evidence group of a finding card.</summary>
        public static object BuildEvidenceGroup(System.IServiceProvider serviceProvider) => BuildAdviceDetails();
    }
}
