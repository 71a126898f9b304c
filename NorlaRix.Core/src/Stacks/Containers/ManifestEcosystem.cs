using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Containers;

// Manifest discovery. Never reads a lockfile or resolved tree, and never invokes a package
// manager: declared bytes only, so a repository with installed dependencies reads as fast as
// one without, and gets the same answer about what it declared.

internal enum ManifestEcosystem
{
    /// <summary>
    /// Unknown for a manifest not recognised; the workspace and settings variants are the files
    /// that list other projects.
    /// </summary>
    Unknown,
    DotNet,
    DotNetSolution,
    Node,
    NodeWorkspace,
    Jvm,
    Gradle,
    GradleSettings,
    Php,
    Python,
    Dart,
    Go,
    GoWork,
    Rust,
}
