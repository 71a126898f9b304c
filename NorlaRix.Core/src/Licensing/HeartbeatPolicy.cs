namespace NorlaRix.Core.Licensing;

/// <summary>
/// Pure scheduling rules for the license heartbeat — no timers, no network — so the
/// 12 h cadence, the 7-day grace window and the adaptive (shortened) retry come out
/// testable in isolation (AIH-488). Kept timing explicit because they are the
/// monetization-critical bits: how long a lapsed subscriber keeps working, and how fast
/// access — and an offline account logout — restores once connectivity returns.
/// </summary>
public static class HeartbeatPolicy
{
    /// <summary>
    /// Normal cadence: well under the 7-day grace so a subscriber on a fresh anchor
    /// never approaches it (AIH-488).
    /// </summary>
    public static readonly TimeSpan NormalInterval = TimeSpan.FromHours(12);

    /// <summary>How long a verdict-less lapse keeps working (AIH-488).</summary>
    public static readonly TimeSpan GraceWindow = TimeSpan.FromDays(7);

    /// <summary>
    /// Delay before the first beat after (re)authentication — short, so a fresh sign-in
    /// is validated promptly without an immediate redundant request.
    /// </summary>
    public static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Shorter effective interval for perpetual keys, which have no subscription to
    /// lapse — a modest cadence still catches revocation within a month (AIH-488).
    /// </summary>
    public static readonly TimeSpan PerpetualInterval = TimeSpan.FromDays(30);

    /// <summary>
    /// The wait before the next heartbeat. Subscription keys hold the steady
    /// <see cref="NormalInterval"/>; once the last successful contact has aged, the
    /// interval shortens in steps so recovery is fast — a step at a quarter of the
    /// grace elapsed, then tightening to <c>1.5 h</c> past three quarters. Without
    /// this, a token contacted just after a failure would sit up to 12 h before the
    /// retry that restores access (or, for an offline account, makes the verdict-less
    /// grace expire and force a sign-out), keeping access lapsed or the logout
    /// grace-bounded far longer than the grace window promises (AIH-488).
    /// </summary>
    public static TimeSpan IntervalFor(TimeSpan sinceLastValidation, bool perpetual)
    {
        // A perpetual key skips the age-based tightening entirely and always gets the 30-day
        // cadence, however stale its last validation.
        if (perpetual)
        {
            return PerpetualInterval;
        }

        // The age is a fraction of the grace window, so 42 h elapsed reads as 0.25 and 84 h as
        // 0.5. Each threshold below is therefore tied to GraceWindow and moves if that changes.
        var age = sinceLastValidation / GraceWindow;
        // At 7 days of grace the steps fall at 42 h (6 h), 84 h (3 h) and 126 h (1.5 h), so the
        // later retries land increasingly close to expiry.
        if (age < 0.25)
        {
            return NormalInterval;
        }

        if (age < 0.5)
        {
            return TimeSpan.FromHours(6);
        }

        if (age < 0.75)
        {
            return TimeSpan.FromHours(3);
        }

        // From 126 h onward, including past the grace window itself, the interval stays at 1.5 h.
        // It never grows back while contact keeps failing.
        return TimeSpan.FromHours(1.5);
    }

    /// <summary>
    /// Whether the verdict-less grace window has lapsed — the single rule behind both
    /// the timer's sign-out and session restore (AIH-488), so the two can't disagree
    /// about the same stored anchor (AIH-492). A missing anchor is <b>not</b> expired:
    /// no recorded validation proves nothing, so both sides keep the session.
    /// </summary>
    public static bool IsGraceExpired(DateTimeOffset? lastValidated, DateTimeOffset nowUtc) =>
        lastValidated is { } anchor && Elapsed(anchor, nowUtc) >= GraceWindow;

    /// <summary>
    /// How long has passed since <paramref name="lastValidated"/>. Clamped at zero so a
    /// backwards clock step reads as "just validated" — the grace window then
    /// restarts from the stale value instead of growing without bound.
    /// </summary>
    public static TimeSpan Elapsed(DateTimeOffset lastValidated, DateTimeOffset nowUtc)
    {
        // A last-validated time in the future gives a negative span here. The clamp turns that
        // into zero, so IsGraceExpired is never true for it.
        var age = nowUtc - lastValidated;
        return age < TimeSpan.Zero ? TimeSpan.Zero : age;
    }

    /// <summary>
    /// Scatters an interval by ±10% so instances that launched together (e.g. boot up)
    /// don't all beat the server at the same instant afterwards.
    /// </summary>
    public static TimeSpan Jitter(TimeSpan interval, Random random)
    {
        // The factor falls in [0.9, 1.1), so a 12 h interval becomes somewhere between 10.8 h and
        // just under 13.2 h.
        var factor = 0.9 + (random.NextDouble() * 0.2);
        // Casting to long truncates toward zero, dropping at most one tick.
        return TimeSpan.FromTicks((long)(interval.Ticks * factor));
    }
}
