namespace NorlaRix.Core.Licensing;

/// <summary>
/// What the server answered when a session heartbeat was repeated.
/// Success extends the session window; Rejected ends the session; Unreachable leaves it untouched.
/// </summary>
internal enum HeartbeatOutcome
{
    /// <summary>
    /// Only Success extends the session.
    /// </summary>
    Success,
    Rejected,
    Unreachable
}
