namespace NorlaRix.Core.Stacks;

/// <summary>
/// One candidate root — where execution may begin.
/// </summary>
/// <param name="Path">The file the root was found in, relative to the scan root.</param>
/// <param name="Kind">
/// Where the root came from: <c>Main</c>, <c>TopLevel</c>, <c>MainDomain</c>,
/// <c>MainPortType</c>, <c>FeatureFromMethod</c>, <c>FeatureFromModule</c>, or
/// <c>FeatureFromFileName</c>. Not decoration — it is how a reader tells a job that always
/// runs from one that is only offered to the host.
/// </param>
/// <param name="Detail">The method name, type name, or file basename the root is recorded under.</param>
public sealed record EntryPoint(string Path, string Kind, string Detail)
{
    /// <summary>
    /// The bracketed Kind comes first so entries from the same origin read alike. For example,
    /// "[Main] Main — src/Program.cs".
    /// </summary>
    public override string ToString() => $"[{Kind}] {Detail} — {Path}";
}
