namespace NorlaRix.Semantic.Agents;

/// <summary>The outcome of looking an agent's executable up.</summary>
/// <remarks>
/// <paramref name="PrefixArguments"/> are fixed arguments that precede the
/// agent's own arguments.
/// </remarks>
public sealed record ResolvedExecutable(
    AgentResolution How,
    string? Executable,
    IReadOnlyList<string> PrefixArguments)
{
    /// <summary>An unresolvable result.</summary>
    public static ResolvedExecutable None { get; } = new(AgentResolution.NotFound, null, []);

    /// <summary>True when <see cref="Executable"/> names a launchable path.</summary>
    public bool Found => !string.IsNullOrEmpty(Executable);
}
