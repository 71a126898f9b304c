using NorlaRix.Core.Semantic;

namespace NorlaRix.Semantic.Tasks.AppIdentity;

/// <summary>
/// The result of one on-demand identity attempt — the authored <see cref="Core.Semantic.AppIdentity"/>
/// only when <see cref="Failure"/> is <see cref="SemanticFailure.None"/>, otherwise absent.
/// <see cref="Duration"/> covers provider + validation only; the root spine's FFT wait for the parse is
/// not our work and lives outside both the ledger duration and the gate's durationMs alike.
/// </summary>
public sealed record IdentityOutcome(
    IdentityPlan Plan, Core.Semantic.AppIdentity? Identity, SemanticFailure Failure,
    string? Detail, decimal? CostUsd, bool CostIsNotional, TimeSpan Duration)
{
    /// <summary>
    /// Both fields are checked rather than Failure alone, so a None failure with no Identity still
    /// reads as unchanged.
    /// </summary>
    public bool Changed => Failure == SemanticFailure.None && Identity is not null;
}
