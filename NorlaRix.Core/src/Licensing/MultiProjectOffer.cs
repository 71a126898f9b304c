using NorlaRix.Core.Settings;

namespace NorlaRix.Core.Licensing;

/// <summary>
/// Counts how many projects the user has added in quick succession, so the paywall can be offered at
/// the moment the Free tier starts to bite rather than on the first add or the dashboard at random.
///
/// Deliberately coarse - a one-hour window, a one-week cool-down - because the whole point is to make a
/// first-time user meet the upgrade once, at a sensible moment, and never nag someone who already
/// declined. Kept in the settings: a restart doesn't reset it, so a user who dismissed the
/// offer this morning isn't asked again when they reopen the app this afternoon.
/// </summary>
public static class MultiProjectOffer
{
    /// <summary>How long an add counts towards the window.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromHours(1);

    /// <summary>How long after being shown or dismissed before the offer is allowed again.</summary>
    public static readonly TimeSpan Cooldown = TimeSpan.FromDays(7);

    /// <summary>How many in-window adds count as "several at once" without this being over-eager.</summary>
    public const int Threshold = 2;

    /// <summary>
    /// Adds the current time to the window and drops anything older - bounded by construction, so the
    /// settings file can't grow just because someone keeps adding projects.
    /// </summary>
    public static AppSettings Record(AppSettings settings, DateTimeOffset now)
    {
        // The comparison is strict, so an add exactly one hour old is dropped. For example, adds
        // at 10:00 and 10:30 recorded again at 11:00 leave [10:30, 11:00].
        var kept = settings.RecentProjectAdds.Where(t => now - t < Window).Append(now).ToList();
        return settings with { RecentProjectAdds = kept };
    }

    /// <summary>
    /// Whether to raise the offer now. Only ever for a Free user, and only once per <see cref="Cooldown"/>
    /// however many projects they add - otherwise a Pro offer fires on every add past the second, which
    /// is the nagging this exists to avoid.
    /// </summary>
    public static bool ShouldOffer(AppSettings settings, bool isFree, DateTimeOffset now)
    {
        if (!isFree) return false;
        // The cool-down is strict too: an offer made exactly seven days ago no longer blocks a new
        // one.
        if (settings.LastMultiProjectOfferAt is { } last && now - last < Cooldown) return false;

        // The window is counted again here because the stored list can be stale. With Threshold 2,
        // the second add within an hour qualifies once it has been recorded.
        var recent = settings.RecentProjectAdds.Count(t => now - t < Window);
        return recent >= Threshold;
    }

    /// <summary>Records that the offer was raised, so it cannot be raised again inside the cool-down.</summary>
    public static AppSettings MarkOffered(AppSettings settings, DateTimeOffset now) =>
        settings with { LastMultiProjectOfferAt = now };
}
