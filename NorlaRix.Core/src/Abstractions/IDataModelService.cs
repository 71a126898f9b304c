/*
 * Declares how a conceptual data model is built: asynchronously from a repository root with
 * progress and cancellation, or synchronously from type shapes already collected.
 */
using NorlaRix.Core.DataModel;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.Abstractions;

public interface IDataModelService
{
    Task<ConceptualDataModel> BuildAsync(
        string rootPath,
        DataModelOptions? options = null,
        IProgress<IndexProgress>? progress = null,
        CancellationToken cancellationToken = default);

    ConceptualDataModel Build(IReadOnlyList<TypeShape> types, DataModelOptions? options = null);

    /// <summary>
    /// Variant that also receives a stack report.
    /// </summary>
    ConceptualDataModel Build(IReadOnlyList<TypeShape> types, StackReport stack, DataModelOptions? options = null);
}
