namespace NorlaRix.Core.Feedback;

/// <summary>A bug / idea report: the kind, the message, and the context captured at submit time.</summary>
public sealed record FeedbackReport(FeedbackKind Kind, string Message, string AppVersion, string Os, string Tier)
{
    /// <summary><see cref="Kind"/> as a lowercase wire value (<c>bug</c> / <c>idea</c> / <c>other</c>).</summary>
    public string KindValue => Kind switch
    {
        FeedbackKind.Bug => "bug",
        FeedbackKind.Idea => "idea",
        _ => "other",
    };
}

/// <summary>The outcome of sending a report: success, or the reason it didn't get through.</summary>
public sealed record FeedbackResult(bool Ok, FeedbackFailure Failure = FeedbackFailure.None)
{
    /// <summary>
    /// One shared instance; records compare by value, so any result built with new(true) also
    /// equals it.
    /// </summary>
    public static readonly FeedbackResult Success = new(true);
    /// <summary>
    /// Always yields Ok false, carrying the given reason.
    /// </summary>
    public static FeedbackResult Fail(FeedbackFailure why) => new(false, why);
}
