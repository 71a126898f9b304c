namespace NorlaRix.Core.Semantic;

/// <summary>
/// One anchor of a feature: something a specific source file *declares*, so attaching it
/// to a feature names a reason rather than claiming a prediction.
///
/// The id is namespaced (route:/api/orders, entity:Order) so seeds of different kinds
/// cannot collide on a bare name.
/// </summary>
public sealed record FeatureSeed(string Id, FeatureSeedKind Kind, string Name,
    IReadOnlyList<string> SourceFiles)
{
    /// <summary>
    /// False when no file declares the name; such seeds are still produced, one per vocabulary
    /// name.
    /// </summary>
    public bool IsAttributed => SourceFiles.Count > 0;
}
