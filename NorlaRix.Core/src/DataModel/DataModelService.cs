/*
 * Builds a conceptual data model either from a directory, by collecting type shapes through the
 * index service on a worker thread, or from shapes already collected, creating a new
 * DataModelBuilder with the given options on each call.
 */
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.DataModel;

/// <summary>
/// <see cref="IDataModelService"/> composing the code-index shape pass with
/// <see cref="DataModelBuilder"/>.
/// </summary>
public sealed class DataModelService : IDataModelService
{
    private readonly ICodeIndexService _indexService;

    public DataModelService(ICodeIndexService indexService)
        => _indexService = indexService;

    public async Task<ConceptualDataModel> BuildAsync(
        string rootPath,
        DataModelOptions? options = null,
        IProgress<IndexProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A missing root fails here, before any background work is queued.
        if (!Directory.Exists(rootPath))
            throw new DirectoryNotFoundException(rootPath);

        // Collection and building are synchronous, so Task.Run moves both off the caller's thread;
        // the same token cancels the queued task and the collection.
        return await Task.Run(() =>
        {
            var types = _indexService.CollectTypeShapes(rootPath, progress, cancellationToken);
            return new DataModelBuilder(options).Build(types);
        }, cancellationToken).ConfigureAwait(false);
    }

    public ConceptualDataModel Build(IReadOnlyList<TypeShape> types, DataModelOptions? options = null)
        => new DataModelBuilder(options).Build(types);

    /// <summary>
    /// The stack overlay is applied to the finished model, after all entities and associations
    /// exist.
    /// </summary>
    public ConceptualDataModel Build(IReadOnlyList<TypeShape> types, StackReport stack, DataModelOptions? options = null)
        => StackDataOverlay.Apply(new DataModelBuilder(options).Build(types), stack);
}
