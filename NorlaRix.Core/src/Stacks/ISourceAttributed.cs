/*
 * Implemented by values that record the source file they came from.
 */
namespace NorlaRix.Core.Stacks;

public interface ISourceAttributed
{
    string SourceFile { get; }
}
