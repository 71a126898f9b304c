using NorlaRix.Core.Models;

namespace NorlaRix.Core.Feedback;

/// <summary>
/// The feedback channel the app files to. One endpoint, never another, and one that
/// identifies a <i>person</i> rather than a machine — which is the entire reason it
/// is a channel separate from the licence API.
/// </summary>
public interface IFeedbackService
{
    /// <summary>
    /// Deliver the report under the signed-in person, returning what was given back.
    /// Never throws for a rejection or a network failure; throws only on a programming error.
    /// </summary>
    Task<FeedbackResult> SendAsync(FeedbackReport report, CancellationToken ct = default);
}

/// <summary>What the user is telling us they want from the app.</summary>
public enum FeedbackKind
{
    /// <summary>
    /// Bug, Idea and Other are the only kinds a report can carry.
    /// </summary>
    Bug,
    Idea,
    Other,
}

/// <summary>
/// Why a report did not go through — and only ever these.
///
/// What is deliberately missing is "you are not Pro". The endpoint refuses a spammer
/// rather than a paying customer, so a free account is not a condition this can report.
/// </summary>
public enum FeedbackFailure
{
    /// <summary>
    /// None means the report was delivered.
    /// </summary>
    None,
    /// <summary>No signed-in person, or their sign-in had ended.</summary>
    NotSignedIn,
    /// <summary>The server said no (bad request, or too many reports).</summary>
    Rejected,
    /// <summary>The server could not be reached.</summary>
    Network,
}
