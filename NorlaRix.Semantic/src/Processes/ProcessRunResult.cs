using NorlaRix.Semantic.Processes;

namespace NorlaRix.Semantic.Processes;

/// <summary>
/// The exact result of starting a process with an argument vector: the outcome,
/// the exit code, what was captured and how long it took.
/// </summary>
public sealed record ProcessRunResult(
    ProcessOutcome Outcome,
    int ExitCode,
    string StandardOutput,
    string StandardError,
    bool StandardOutputTruncated,
    bool StandardErrorTruncated,
    TimeSpan Duration,
    string? LaunchError = null)
{
    /// <summary>True when the process started, finished on its own and was clean.</summary>
    public bool Succeeded => Outcome == ProcessOutcome.Exited && ExitCode == 0 && !StandardOutputTruncated;

    /// <summary>The shape reported when the process never got that far.</summary>
    internal static ProcessRunResult Failed(
        ProcessOutcome outcome, TimeSpan duration, string? error = null) =>
        new(outcome, -1, string.Empty, string.Empty, false, false, duration, error);
}
