namespace NorlaRix.Semantic;

/// <summary>Why a semantic question produced no usable answer; <see cref="None"/> when it did.</summary>
public enum SemanticFailure
{
    None,
    /// <summary>No agent program resolves on this machine.</summary>
    NoAgent,
    /// <summary>The agent's executable was found but could not be started.</summary>
    LaunchFailed,
    /// <summary>The agent ran past <see cref="Processes.ProcessLimits.Timeout"/> and was stopped.</summary>
    TimedOut,
    Cancelled,
    /// <summary>The agent exited with a non-zero code (or its output overran the cap).</summary>
    NonZeroExit,
    /// <summary>The agent ran but reported an error in its own output.</summary>
    AgentError,
    /// <summary>The answer arrived but was not the JSON the question asked for.</summary>
    Unparseable,
}
