namespace NorlaRix.Core.Projects;

/// <summary>What kind of nested repository was found on read.</summary>
public enum NestedRepositoryKind
{
    /// <summary>
    /// LinkedOrUndeclared covers a nested repository that is neither a plain repository nor a
    /// declared submodule.
    /// </summary>
    Repository,
    Submodule,
    LinkedOrUndeclared,
}
