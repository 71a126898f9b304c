namespace NorlaRix.Core.Stacks.Containers;

/// <summary>
/// Why a container exists, reported when its name or type weakens rather than lost when it does.
///
/// Recorded because a grouping method with nothing behind it cannot be corrected. Manifests has
/// presented <c>.NET</c> as a confident identity for four years while ignoring every solution
/// that does not share its base name — a parser could find the bug, but testing assertions for
/// exactly that case would have passed while the product was still wrong.
/// </summary>
public enum ContainerEvidence
{
    /// <summary>Named by a manifest: project name, workspace name, <c>module</c> path.</summary>
    Declared,
    /// <summary>Named by the files themselves — a one-directory monorepo.</summary>
    Structural,
    /// <summary>Named by a directory convention — <c>apps/*</c>, <c>packages/*</c>.</summary>
    Convention,
    /// <summary>Named by the user, and kept across re-derivations.</summary>
    UserDefined,
}
