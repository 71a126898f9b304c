using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// Where a stack keeps its configuration, named in the vocabulary the stack already thinks in —
/// Laravel's <c>config/</c>, a Symfony bundle's <c>DependencyInjection/Configuration.php</c>.
/// Keyed by file stem; see <see cref="ConfigCatalog"/> for how the vocabularies are merged.
/// </summary>
public sealed record ConfigVocabulary
{
    /// What each file stem this stack reads means to the project, matched case-insensitively.
    public IReadOnlyDictionary<string, ProjectSurface> SeamByFileStem { get; init; }
        = new Dictionary<string, ProjectSurface>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The shared empty vocabulary. Its map holds no stems, so merging it adds nothing.
    /// </summary>
    public static readonly ConfigVocabulary None = new();
}
