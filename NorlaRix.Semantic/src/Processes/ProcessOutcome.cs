namespace NorlaRix.Semantic.Processes;

/// <summary>How a started process ended.</summary>
public enum ProcessOutcome
{
    /// <summary>It finished on its own; the exit code says how.</summary>
    Exited,
    /// <summary>It could not be started.</summary>
    LaunchFailed,
    /// <summary>It ran past the limit and was killed.</summary>
    TimedOut,
    /// <summary>The caller cancelled and it was killed.</summary>
    Cancelled,
}
