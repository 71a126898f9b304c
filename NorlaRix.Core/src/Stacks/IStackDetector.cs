/*
 * Analyzes a directory into a StackReport, either synchronously or through the cancellable
 * AnalyzeDeepAsync, and into a ContainerSet asynchronously.
 */
using NorlaRix.Core.Stacks.Containers;

namespace NorlaRix.Core.Stacks;

public interface IStackDetector
{
    StackReport Analyze(string directory);
    Task<StackReport> AnalyzeDeepAsync(string directory, CancellationToken cancellationToken = default);
    Task<ContainerSet> AnalyzeContainersAsync(string directory, CancellationToken cancellationToken = default);
}
