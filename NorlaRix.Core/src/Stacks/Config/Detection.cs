using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Config;

/// <summary>
/// One service the project federates with — an upstream it calls and/or an
/// M2M audience it accepts.
/// </summary>
public sealed record ServiceTarget(string Product, ProjectSurface Surface, string? Host, int? Port, string Source);

/// <summary>A port the project is configured to bind — its own listener.</summary>
public sealed record BoundPort(int Port, string Source);

/// <summary>
/// The NAME of a config key that looks like it holds a secret. The schema
/// hides values, so we never record one.
/// </summary>
public sealed record CredentialHint(string Key, string Source);

/// <summary>Everything extracted from a project's configuration files.</summary>
public sealed record ConfigFindings(
    IReadOnlyList<DatabaseTarget> Databases,
    IReadOnlyList<ServiceTarget> Services,
    IReadOnlyList<BoundPort> Ports,
    IReadOnlyList<CredentialHint> Secrets)
{
    /// <summary>
    /// Shared result with all four lists empty, for a project whose configuration yields nothing.
    /// Record equality compares the lists by reference, so a new instance built with fresh empty
    /// lists does not equal this one.
    /// </summary>
    public static readonly ConfigFindings Empty = new([], [], [], []);
}
