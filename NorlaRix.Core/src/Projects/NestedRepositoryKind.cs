namespace NorlaRix.Core.Projects;

/// <summary>
/// How a nested repository directory relates to the root. A submodule is
/// declared in <c>.gitmodules</c>; any other nested repository is a separate checkout
/// that sits inside this one.
/// </summary>
public enum NestedRepositoryKind
{
    /// <summary>Carries a <c>.git</c> directory of its own.</summary>
    Repository,

    /// <summary>Carries a <c>.git</c> file that no <c>.gitmodules</c> entry declares.</summary>
    LinkedOrUndeclared,

    /// <summary>Carries a <c>.git</c> file and is listed in <c>.gitmodules</c>.</summary>
    Submodule
}
