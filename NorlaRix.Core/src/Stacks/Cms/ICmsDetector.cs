using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Cms;

/// <summary>One detected CMS (or framework fingerprint) for a repository.</summary>
internal interface ICmsDetector
{
    /// <summary>Sniff the repository context and report any CMS/framework found, else null.</summary>
    CmsReport? Detect(CmsContext ctx);

    /// <summary>CMS reference notation this detector understands — how, in this CMS, templates/views/scripts are
    /// loaded and which urn/service vocabulary and lifecycle methods it uses. Defaults to none.</summary>
    ReferenceVocabulary References => ReferenceVocabulary.None;
}
