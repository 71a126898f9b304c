/*
 * Loads a repository's semantic catalogue, uses GuidancePlan to decide from the stored guidance
 * and the report's check ids whether guidance can be computed, and if so asks the provider, parses
 * the JSON reply and saves the result back into the catalogue. Each refresh returns a
 * GuidanceOutcome holding the plan, the guidance to show, a failure kind, cost and duration. When
 * the provider call or the parse fails, that outcome carries the previously stored guidance.
 * Describe builds its request through the same helper a refresh uses, but with no model.
 */
namespace NorlaRix.Semantic.Tasks.AppGuidance;

using NorlaRix.Core.Advice;
using NorlaRix.Core.Semantic;

/// <summary>
/// The one place the guidance flows through.
/// </summary>
public sealed class AppGuidanceService
{
    private ISemanticProvider _provider;
    private ISemanticStore _store;
    private readonly Func<DateTimeOffset> _clock;

    public AppGuidanceService(ISemanticProvider provider, ISemanticStore store, Func<DateTimeOffset>? clock = null)
    {
        _provider = provider;
        _store = store;
        // The clock supplies the time handed to GuidanceParser.Parse; without one, the current UTC
        // time is used.
        _clock = clock ?? (static () => DateTimeOffset.UtcNow);
    }

    public ISemanticProvider Provider => _provider;

    public GuidancePlan Plan(string repositoryPath, AdviceReport? report)
        => GuidancePlan.Evaluate(_store.Load(repositoryPath).Guidance, FiredChecks(report));

    /// <summary>How the command resolves its provider, read beside its own name.</summary>
    public string Describe(string repositoryPath, AdviceReport? report, string? appName, string? archetype)
        => _provider.Describe(Request(report, appName, archetype, null));

    public async Task<GuidanceOutcome> RefreshAsync(
        string repositoryPath, AdviceReport? report, string? appName, string? archetype,
        string? model = null, CancellationToken ct = default)
    {
        SemanticCatalogue catalogue = _store.Load(repositoryPath);
        GuidancePlan plan = GuidancePlan.Evaluate(catalogue.Guidance, FiredChecks(report));
        // No request is made when the plan rules it out or there are no findings; the outcome then
        // has null guidance, no failure, no cost and zero duration.
        if (!plan.CanCompute || report is null || report.Findings.Count == 0)
            return new GuidanceOutcome(plan, null, SemanticFailure.None, null, null, false, TimeSpan.Zero);

        SemanticResponse response = await _provider.AskAsync(Request(report, appName, archetype, model), ct);
        // The stored guidance, possibly null, is passed back so the last good answer can still be
        // shown, and cost and duration are still taken from the response.
        if (!response.Ok)
            return new GuidanceOutcome(plan, catalogue.Guidance, response.Failure, response.Detail,
                response.CostUsd, response.CostIsNotional, response.Duration);

        // The parser gets the same check ids that went into the request payload, together with
        // provider, model and the clock's time.
        AppGuidance? guidance = GuidanceParser.Parse(
            response.Json,
            report.Findings.Select(f => f.CheckId).ToList(),
            response.ProviderId, response.Model, _clock());

        // Distinguishable from a transport failure: the provider answered, and the answer
        // was not fit to use.
        if (guidance is null)
            return new GuidanceOutcome(plan, catalogue.Guidance, SemanticFailure.Unparseable, null,
                response.CostUsd, response.CostIsNotional, response.Duration);

        // The catalogue is copied with only Guidance replaced, so the stored app identity survives
        // the save.
        _store.Save(repositoryPath, catalogue with { Guidance = guidance });
        return new GuidanceOutcome(plan, guidance, SemanticFailure.None, null,
            response.CostUsd, response.CostIsNotional, response.Duration);
    }

    public void Discard(string repositoryPath)
    {
        SemanticCatalogue catalogue = _store.Load(repositoryPath);
        // Skipping the save when nothing is stored means clearing an empty entry never rewrites
        // the store.
        if (catalogue.Guidance is null) return;
        _store.Save(repositoryPath, catalogue with { Guidance = null });
    }

    /// <summary>
    /// A null report yields an empty list rather than null; duplicate check ids are kept.
    /// </summary>
    private static IReadOnlyCollection<string> FiredChecks(AdviceReport? report)
        => report is null ? new List<string>() : report.Findings.Select(f => f.CheckId).ToList();

    /// <summary>
    /// A null report is sent as an empty findings list; the model is null for Describe and the
    /// caller's choice for RefreshAsync.
    /// </summary>
    private static SemanticRequest Request(AdviceReport? report, string? appName, string? archetype, string? model)
        => new(GuidanceEngine.SystemPrompt,
               GuidanceEngine.BuildPayload(report?.Findings ?? Array.Empty<AdviceFinding>(), appName, archetype),
               GuidanceEngine.JsonSchema,
               model);
}
