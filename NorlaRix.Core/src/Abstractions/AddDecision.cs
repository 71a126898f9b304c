/*
 * Wraps an AddOutcome; IsAllowed is true only for Allowed.
 */
namespace NorlaRix.Core.Abstractions;

public readonly record struct AddDecision(AddOutcome Outcome)
{
    public bool IsAllowed => Outcome == AddOutcome.Allowed;
}
