namespace NorlaRix.Core.Licensing;

/// <summary>
/// The current limited-edition campaign.
/// </summary>
public sealed record LimitedEdition(
    bool IsOpen,
    string ClosesOn,
    int DaysRemaining,
    bool ShowCountdown,
    int UpdateWindowMonths);
