/*
 * Describes a sign-in result as a kind plus optional tokens or message, built through three
 * factories that each fill only the field their kind uses.
 */
namespace NorlaRix.Core.Models;

/// <summary>The outcome of attempting to sign in.</summary>
public sealed record SignInOutcome(
    SignInOutcomeKind Kind,
    StoredTokens? Tokens = null,
    string? Message = null)
{
    public static SignInOutcome Success(StoredTokens tokens) => new(SignInOutcomeKind.Success, tokens);
    public static SignInOutcome Cancelled() => new(SignInOutcomeKind.Cancelled);
    /// <summary>
    /// Message is passed by name to skip Tokens, so a failure always carries null tokens.
    /// </summary>
    public static SignInOutcome Failed(string message) => new(SignInOutcomeKind.Failed, Message: message);
}
