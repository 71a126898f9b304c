using System.Collections.Generic;
using System.Xml.XPath;
using Microsoft.Extensions.Logging;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// Result of a manifest scan: the text stack markers are matched against, plus the
/// declared runtime and development dependency names.
/// </summary>
internal sealed record ManifestInfo(
    string MatchText,
    IReadOnlySet<string> Dependencies,
    IReadOnlySet<string> DevDependencies)
{
    /// <summary>
    /// Single shared result for a scan that yields nothing, with no match text and no declared
    /// dependencies of either kind.
    /// </summary>
    public static readonly ManifestInfo Empty = new(string.Empty, new HashSet<string>(), new HashSet<string>());
}
