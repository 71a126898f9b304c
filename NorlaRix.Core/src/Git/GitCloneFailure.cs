namespace NorlaRix.Core.Git;

/// <summary>Why a clone attempt did not succeed.</summary>
public enum GitCloneFailure
{
    /// <summary>
    /// None means the clone succeeded.
    /// </summary>
    None,
    GitUnavailable,
    NotARepositoryUrl,
    DestinationNotEmpty,
    Cancelled,
    /// <summary>An anonymous attempt needed credentials and none were stored to try.</summary>
    NoStoredCredential,
    /// <summary>Credentials were supplied and still refused.</summary>
    AuthFailed,
    /// <summary>
    /// CloneFailed covers git reporting failure; Unexpected covers anything else.
    /// </summary>
    CloneFailed,
    Unexpected,
}

/// <summary>
/// What <c>git clone</c> was doing when it last reported, in the vocabulary the
/// wizard can show without parsing git's English.
/// </summary>
public enum GitCloneStage
{
    /// <summary>Not reported yet, or a line the parser did not recognise.</summary>
    GitOutput,
    /// <summary>
    /// A clone into an existing copy reports UpdatingExistingClone instead of Cloning.
    /// </summary>
    UpdatingExistingClone,
    Cloning,
    RetryingWithCredentials,
}
