namespace NorlaRix.Core.Navigation;

/// <summary>What the user asked for, and enough context to rank the answers.</summary>
/// <param name="Word">The identifier, exactly as written.</param>
/// <param name="FromFile">The file the request came from, or null for a bare lookup.</param>
/// <param name="FromLine">1-based line of the request.</param>
public sealed record DefinitionQuery(string Word, string? FromFile = null, int FromLine = 0);
