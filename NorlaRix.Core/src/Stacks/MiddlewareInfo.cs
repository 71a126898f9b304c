/*
 * Describes one middleware by name, scope, framework and source file.
 */
namespace NorlaRix.Core.Stacks;

public sealed record MiddlewareInfo(string Name, string Scope, string Framework, string SourceFile) : ISourceAttributed
{
    public override string ToString() => Name + " (" + Scope + ")";
}
