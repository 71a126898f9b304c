namespace NorlaRix.Core.Stacks.Cms;

using NorlaRix.Core.Stacks.Cms.Drupal;
using NorlaRix.Core.Stacks.Cms.Joomla;
using NorlaRix.Core.Stacks.Cms.Magento;
using NorlaRix.Core.Stacks.Cms.PrestaShop;
using NorlaRix.Core.Stacks.Cms.Typo3;
using NorlaRix.Core.Stacks.Cms.WordPress;

/// <summary>
/// Picks the one content-management system a repository's module code targets by asking each
/// detector in turn.
/// </summary>
internal static class CmsAnalyzer
{
    // Priority matters: in WordPress an Elementor/WPBakery widget subclasses
    // Elementor's own WidgetBase — not a host framework — so the host is checked
    // first and foreign hosts yield to it.
    private static readonly ICmsDetector[] Detectors =
    [
        new WordPressCms(),
        new MagentoCms(),
        new PrestaShopCms(),
        new DrupalCms(),
        new JoomlaCms(),
        new Typo3Cms(),
    ];

    /// <summary>
    /// One reference vocabulary per detector, in detector order.
    /// </summary>
    internal static IEnumerable<ReferenceVocabulary> ModuleReferences
        => Detectors.Select(static d => d.References);

    public static CmsReport Analyze(RepoScan scan, IReadOnlyList<ScannedFile> sourceFiles)
    {
        var context = new CmsContext(scan, sourceFiles);
        // The first detector that returns a report wins, so the array order decides every tie.
        foreach (var detector in Detectors)
        {
            var report = detector.Detect(context);
            if (report is not null) return report;
        }
        // Reached only when every detector returned null.
        return CmsReport.None;
    }
}
