namespace NorlaRix.Core.Stacks.Cms;

/// <summary>
/// What, if anything, this project is built on.
/// </summary>
internal sealed record CmsReport(
    string Cms,
    string Role,
    IReadOnlyList<string> Frameworks,
    IReadOnlyList<EntryPoint> EntryPoints)
{
    public static readonly CmsReport None = new(string.Empty, string.Empty, [], []);

    /// <summary>
    /// Only the Cms name decides detection; Role may be empty.
    /// </summary>
    public bool Found => Cms.Length > 0;

    /// <summary>
    /// An empty Role leaves no trailing space.
    /// </summary>
    public string Label => string.IsNullOrEmpty(Role) ? Cms : $"{Cms} {Role}";
}
