namespace NorlaRix.Core.Git;

/// <summary>
/// The outcome of <see cref="GitCloneService.CloneAsync"/>. <c>Success</c> means <see cref="LocalPath"/>
/// holds a readable directory; otherwise <see cref="Reason"/> says which failure mode it
/// was — each needs a different response from the caller and the UI.
/// </summary>
public sealed record GitCloneResult
{
    public bool Success { get; init; }
    public string? LocalPath { get; init; }
    /// <summary>
    /// Ok leaves this at the enum's default value, so read it only when Success is false.
    /// </summary>
    public GitCloneFailure Reason { get; init; }

    /// <summary>git's first relevant stderr line — the only signal worth showing verbatim, since git
    /// never returns an HTTP status code, only prose.</summary>
    public string? Detail { get; init; }

    /// <summary>What was requested, for messages. Missing repo and wrong credential look identical on
    /// the wire (<c>NotFound</c> / <c>Authentication failed</c>), so the caller has to supply this.</summary>
    public string? Subject { get; init; }

    /// <summary>True for the two causes a token can fix — the cue for a "re-enter your token" prompt.</summary>
    public bool NeedsAuth => Reason is GitCloneFailure.NoStoredCredential or GitCloneFailure.AuthFailed;

    /// <summary>
    /// Detail and Subject stay null on success; only Fail fills them.
    /// </summary>
    public static GitCloneResult Ok(string localPath) =>
        new() { Success = true, LocalPath = localPath };

    /// <summary>
    /// LocalPath is never set here, so it stays null on every failure.
    /// </summary>
    public static GitCloneResult Fail(GitCloneFailure reason, string? detail = null, string? subject = null) =>
        new() { Success = false, Reason = reason, Detail = detail, Subject = subject };
}
