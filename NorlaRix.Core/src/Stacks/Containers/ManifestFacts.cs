using System;
using System.Collections.Generic;

namespace NorlaRix.Core.Stacks.Containers;

/// <summary>
/// Facts gathered about one manifest: its location, ecosystem and whether it
/// describes a runnable process.
/// </summary>
internal sealed record ManifestFacts(string Path, string Root, ManifestEcosystem Ecosystem)
{
    /// <summary>
    /// Has no initializer, so it stays null unless the creator sets it.
    /// </summary>
    public string Name { get; init; }
    public bool Runnable { get; init; }
    /// <summary>
    /// Stays null unless set, unlike the list properties below, which default to empty arrays.
    /// </summary>
    public string RunnableReason { get; init; }

    /// <summary>Runnable by convention rather than by a parsed declaration.</summary>
    public bool RunnableByConvention { get; init; }

    /// <summary>Why the manifest is consumed rather than run.</summary>
    public string ConsumableReason { get; init; }

    /// <summary>The manifest describes a test project.</summary>
    public bool IsTestProject { get; init; }

    /// <summary>Why the manifest was recognized as a test project.</summary>
    public string TestReason { get; init; }

    /// <summary>Declared member names (for example npm "bin" or cargo [[bin]] names);
    /// empty for the rest.</summary>
    public IReadOnlyList<string> DeclaredMembers { get; init; } = Array.Empty<string>();

    /// <summary>The roots this process's entry code references; empty when
    /// self-contained.</summary>
    public IReadOnlyList<string> ReferencedRoots { get; init; } = Array.Empty<string>();

    /// <summary>Package names it depends on. Empty = no dependencies or not
    /// read.</summary>
    public IReadOnlyList<string> ReferencedNames { get; init; } = Array.Empty<string>();

    /// <summary>Which file and rule claimed the member.</summary>
    public string MemberSource { get; init; }

    /// <summary>The language badge, derived from the ecosystem.</summary>
    public string Language
    {
        // Computed on every read, so a with-copy that changes Ecosystem also changes the badge.
        // Several ecosystems share one badge: Gradle, GradleSettings and Jvm all yield "JVM".
        // Unknown and any unlisted ecosystem yield an empty string, never null.
        get => Ecosystem switch
        {
            ManifestEcosystem.DotNet or ManifestEcosystem.DotNetSolution => "C#",
            ManifestEcosystem.Node or ManifestEcosystem.NodeWorkspace => "JavaScript",
            ManifestEcosystem.Jvm or ManifestEcosystem.Gradle
                or ManifestEcosystem.GradleSettings => "JVM",
            ManifestEcosystem.Php => "PHP",
            ManifestEcosystem.Python => "Python",
            ManifestEcosystem.Dart => "Dart",
            ManifestEcosystem.Go or ManifestEcosystem.GoWork => "Go",
            ManifestEcosystem.Rust => "Rust",
            _ => "",
        };
    }

    /// <summary>Ecosystem == Unknown means unadjudicated.</summary>
    public bool Adjudicated => Ecosystem != ManifestEcosystem.Unknown;
}
