using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Node;

/// <summary>One Node source file read by <see cref="SourceScan"/>, its text already stripped.</summary>
public sealed record SourceFile(string Path, string Text)
{
    public string Name => System.IO.Path.GetFileName(Path);

    public string Stem => System.IO.Path.GetFileNameWithoutExtension(Path);
}

/// <summary>What every Node pass reads: the scan, the sources, the manifest text and the indexed facts.</summary>
public sealed record NodeContext(
    RepoScan Scan,
    IReadOnlyList<SourceFile> Files,
    string PackageJson,
    string Language,
    bool Deep,
    IReadOnlyList<TypeShape> Types,
    IReadOnlyList<CallFact> CallSites);
