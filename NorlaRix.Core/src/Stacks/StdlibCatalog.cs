namespace NorlaRix.Core.Stacks;

public static class StdlibCatalog
{
    /// <summary>
    /// Union of the per-module <c>ModuleStdlib</c> names
    /// of the C#, Java, Node and PHP stacks.
    /// </summary>
    static StdlibCatalog()
    {
        // Only these four stacks feed the set; a stack not listed here adds no names to it.
        var hints = new IEnumerable<IReadOnlyCollection<string>>[]
        {
            NorlaRix.Core.Stacks.CSharp.CSharpStackDetector.ModuleStdlib,
            NorlaRix.Core.Stacks.Java.JavaStackDetector.ModuleStdlib,
            NorlaRix.Core.Stacks.Node.NodeStackDetector.ModuleStdlib,
            NorlaRix.Core.Stacks.Php.PhpStackDetector.ModuleStdlib,
        };
        // Ordinal comparison keeps names case-sensitive; a name shared by several stacks is stored
        // once.
        Methods = hints
            .SelectMany(module => module)
            .SelectMany(names => names)
            .ToHashSet(StringComparer.Ordinal);
    }

    public static IReadOnlySet<string> Methods { get; }
}
