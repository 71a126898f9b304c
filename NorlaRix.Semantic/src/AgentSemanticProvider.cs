/*
 * Implements ISemanticProvider by running an external agent process. Every member calls
 * Resolve(null) afresh, so availability, the name and the agent used can differ between calls.
 * AskAsync builds the argument vector from the agent's definition and runs it with the request
 * payload on standard input under the configured limits. Each way the run can end maps to a
 * SemanticFailure, or else to a response carrying the answer JSON, agent id, duration, model and
 * cost.
 */
using System.Diagnostics;
using NorlaRix.Semantic.Agents;
using NorlaRix.Semantic.Processes;

namespace NorlaRix.Semantic;

/// <summary>
/// The provider over a local coding-agent program: resolves the agent from the catalogue on every
/// call, runs it once with the payload on standard input, and reads its answer out of its envelope.
/// </summary>
public sealed class AgentSemanticProvider : ISemanticProvider
{
    private readonly IAgentCatalog _catalog;
    private readonly ProcessRunner _runner;
    private readonly ProcessLimits _limits;

    public AgentSemanticProvider(IAgentCatalog catalog, ProcessRunner runner, ProcessLimits? limits = null)
    {
        _catalog = catalog;
        _runner = runner;
        _limits = limits ?? ProcessLimits.Default;
    }

    public bool IsAvailable => _catalog.Resolve(null) is not null;

    public string DisplayName => _catalog.Resolve(null)?.Name ?? string.Empty;

    public string Describe(SemanticRequest request)
    {
        var agent = _catalog.Resolve(null);
        if (agent is null) return string.Empty;
        // The executable goes first, and any argument that is empty or contains whitespace or a
        // double quote is wrapped in quotes with its inner quotes backslash-escaped. For example,
        // -p stays bare while a prompt Be brief is shown as "Be brief".
        return string.Join(' ', agent.ArgumentsFor(request).Prepend(agent.Command.Executable!)
            .Select(a => a.Length == 0 || a.Any(char.IsWhiteSpace) || a.Contains('"') ? "\"" + a.Replace("\"", "\\\"") + "\"" : a));
    }

    public async Task<SemanticResponse> AskAsync(SemanticRequest request, CancellationToken ct = default)
    {
        var agent = _catalog.Resolve(null);
        if (agent is null)
            return SemanticResponse.Fail(SemanticFailure.NoAgent, string.Empty, TimeSpan.Zero);

        var run = await _runner.RunAsync(
            new ProcessRequest(agent.Command.Executable!, agent.ArgumentsFor(request), StandardInput: request.UserPayload),
            _limits, ct);

        // Exited is not handled here and falls through to the exit-code check below.
        switch (run.Outcome)
        {
            case ProcessOutcome.LaunchFailed:
                return SemanticResponse.Fail(SemanticFailure.LaunchFailed, agent.Id, run.Duration, run.LaunchError);
            case ProcessOutcome.TimedOut:
                return SemanticResponse.Fail(SemanticFailure.TimedOut, agent.Id, run.Duration);
            case ProcessOutcome.Cancelled:
                return SemanticResponse.Fail(SemanticFailure.Cancelled, agent.Id, run.Duration);
        }

        // The trimmed standard error becomes the message; when it is empty, the message is "exit
        // code N" instead.
        if (!run.Succeeded)
            return SemanticResponse.Fail(SemanticFailure.NonZeroExit, agent.Id, run.Duration,
                run.StandardError.Trim() is { Length: > 0 } error ? error : $"exit code {run.ExitCode}");

        var reply = agent.Definition.Envelope.Read(run.StandardOutput);
        if (reply.Error is not null)
            return SemanticResponse.Fail(SemanticFailure.AgentError, agent.Id, run.Duration, reply.Error);
        if (string.IsNullOrWhiteSpace(reply.Json))
            return SemanticResponse.Fail(SemanticFailure.Unparseable, agent.Id, run.Duration);

        // A model reported by the agent takes precedence over the one the request named.
        return new SemanticResponse(reply.Json, SemanticFailure.None, agent.Id, run.Duration,
            Model: reply.Model ?? request.Model, CostUsd: reply.CostUsd);
    }
}
