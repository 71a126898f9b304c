namespace NorlaRix.Core.Models;

/// <summary>
/// The outcome of a browser sign-in. Never carries an exception: cancel, callback failure,
/// timeout, and an unreachable server are all routine and callers must not need a try/catch.
/// </summary>
public enum SignInOutcomeKind
{
    /// <summary>Tokens were obtained and stored; <see cref="SignInOutcome.Status"/> is populated.</summary>
    Success,

    /// <summary>The user closed the browser or declined. No error is shown and no token state changes.</summary>
    Cancelled,

    /// <summary>
    /// Sign-in did not complete and nothing was stored by this attempt.
    /// Covers a failed callback, a timed-out wait, a code that could not be exchanged,
    /// and an unreachable server during exchange.
    ///
    /// Deliberately not "server unreachable": that condition belongs to refresh and heartbeat,
    /// where it is common and routine. During an interactive exchange it means tokens are
    /// impossible to obtain and the correct response is to tell the user, without implying
    /// the outage is theirs to fix.
    /// </summary>
    Failed
}
