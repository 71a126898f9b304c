/*
 * Immutable record carrying a file and root value, compared by value.
 */
namespace NorlaRix.Desktop.Services.Live;

public sealed record RevealRequest(string File, string Root);
