using System.Diagnostics.CodeAnalysis;

namespace NorlaRix.Semantic.Agents;

/// <summary>
/// One coding-agent CLI the analysis host knows how to run: where to find it,
/// how to ask it a question and how to read the answer back.
/// </summary>
/// <remarks>
/// <para>
/// <b>Field contracts.</b> <see cref="Stem"/> is the executable name;
/// <see cref="ConventionalRoots"/> are extra directories in which the
/// executable is looked for; <see cref="Confidence"/> is part of the data
/// because it is a property of the agent.
/// </para>
/// <para>
/// <b>Thread safety.</b> Immutable; safe to share across invocations.
/// </para>
/// </remarks>
public sealed record AgentDefinition(
    string Id,
    string Name,
    string Stem,
    IAgentInvocation Invocation,
    IAgentEnvelope Envelope,
    IReadOnlyList<string> ConventionalRoots,
    AgentConfidence Confidence)
{
    /// <summary>
    /// Whether the agent runs locally. False unless set.
    /// </summary>
    public bool IsLocal { get; init; }
}
