namespace NorlaRix.Core.Stacks;

using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks.Config;

/// <summary>
/// A detector for one language ecosystem. Each detector declares what it applies to
/// and reports the stack, surfaces and endpoints it finds.
/// </summary>
public interface ILanguageStackDetector
{
    /// <summary>Cheap manifest/extension gate deciding whether the detector applies to a repo.</summary>
    bool Matches(RepoScan scan);
    /// <summary>
    /// The deep flag controls route extraction, which reads source files; shallow runs rely on the
    /// manifests and config only.
    /// </summary>
    StackReport Detect(RepoScan scan, IReadOnlyList<TypeShape> types, IReadOnlyList<CallFact> callSites,
        ConfigFindings config, bool deep);

    /// <summary>Manifests that mean this ecosystem regardless of what else is beside them.</summary>
    IReadOnlyList<string> ExclusiveMarkers => [];
}
