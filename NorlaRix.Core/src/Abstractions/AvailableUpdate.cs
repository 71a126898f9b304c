/*
 * Carries an update's version, notes, byte size, optional publish time and window flag.
 */
namespace NorlaRix.Core.Abstractions;

public sealed record AvailableUpdate(
    string Version,
    string Notes,
    long SizeBytes,
    DateTimeOffset? PublishedAt,
    bool IsOutsideUpdateWindow);
