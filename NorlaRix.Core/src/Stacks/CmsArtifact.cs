namespace NorlaRix.Core.Stacks;

/// <summary>
/// What one folder of a corpus turned out to be: `SuiteCRM *8* App`, `SuiteCRM *7* Core`,
/// `SuiteCRM *7* Core FE`. A file belongs to its deepest matching one, which is how a
/// `modules/X` directory inside the 8 core resolves to Core rather than to the enclosing App.
/// </summary>
public sealed record CmsArtifact(string Cms, string Role)
{
    /// The roles that present a running application. The rest (`Core`, `Backend`, `Platform`,
    /// `Library`) are a source tree an application sits in the middle of.
    public bool IsFullApp => Role is "App" or "Site";

    /// <summary>
    /// Cms then Role with one space: Cms "SuiteCRM 8" and Role "App" give "SuiteCRM 8 App".
    /// </summary>
    public string Label => $"{Cms} {Role}";
}
