namespace NorlaRix.Core.Git;

/// <summary>A username and secret (password or token) used to authenticate a git operation.</summary>
public sealed record GitCredential(string Username, string Secret);
