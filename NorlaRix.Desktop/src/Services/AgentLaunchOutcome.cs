/*
 * Reports a launch attempt; Ok depends only on Plan being non-null, not on Error.
 */
namespace NorlaRix.Desktop.Services;

public sealed record AgentLaunchOutcome(AgentLaunchPlan? Plan, string Error)
{
    public bool Ok => Plan is not null;
}
