/*
 * Carries the repository scan and its source files to CMS detectors.
 */
namespace NorlaRix.Core.Stacks.Cms;

internal sealed record CmsContext(
    RepoScan Scan,
    IReadOnlyList<ScannedFile> SourceFiles);
