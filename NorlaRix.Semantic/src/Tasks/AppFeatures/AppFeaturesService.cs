using NorlaRix.Core.Relationships;
using NorlaRix.Core.Semantic;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Semantic.Tasks.AppFeatures;

/// <summary>
/// Orchestration for the "what does this application group things into" job.
/// </summary>
public sealed class AppFeaturesService
{
    public AppFeaturesService(
        ISemanticProvider provider,
        ISemanticStore store,
        Func<DateTimeOffset>? clock = null)
    {
        _provider = provider;
        _store = store;
        // The clock can be injected so the ComputedUtc stamps can be tested; by default it is UTC
        // now.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    private ISemanticProvider _provider;
    private ISemanticStore _store;
    private readonly Func<DateTimeOffset> _clock;

    public ISemanticProvider Provider => _provider;

    /// <summary>What <see cref="RefreshAsync"/> would do right now — from what is already known, without running anything.</summary>
    public FeaturesPlan Plan(
        string repositoryPath, StackReport stack, RoleMap? roles = null)
        => FeaturesPlan.Evaluate(
            _store.Load(repositoryPath).Features,
            DomainVocabularyReader.From(stack, roles),
            FeatureEngine.Version);

    /// <summary>The prompt, nothing run — for inspection and for the dashboard.</summary>
    public string Describe(string repositoryPath, StackReport stack, RoleMap? roles = null)
    {
        var catalogue = _store.Load(repositoryPath);
        // Uses the same Request builder as RefreshAsync, so the prompt shown here is the one that
        // would be sent.
        return _provider.Describe(Request(Seeds(stack, roles), catalogue.Features, model: null));
    }

    /// <summary>
    /// Asks the model to group the application's own nouns into features.
    ///
    /// An empty seed list is not an error; a library with no routes is a
    /// legitimate application and it gets a legitimate answer of nothing.
    /// </summary>
    public async Task<FeaturesOutcome> RefreshAsync(
        string repositoryPath,
        StackReport stack,
        string? model = null,
        RoleMap? roles = null,
        CancellationToken ct = default)
    {
        var catalogue = _store.Load(repositoryPath);
        var vocabulary = DomainVocabularyReader.From(stack, roles);
        var plan = FeaturesPlan.Evaluate(catalogue.Features, vocabulary, FeatureEngine.Version);

        // When the plan says no compute is needed, no features come back (nothing changed), with
        // zero cost and duration, and nothing is sent to the provider.
        if (!plan.CanCompute)
            return new FeaturesOutcome(plan, null, SemanticFailure.None, null,
                null, false, TimeSpan.Zero);

        var seeds = FeatureSeedTable.From(stack, vocabulary, roles);
        // No seeds means no call and no save, so earlier features stay stored as they were.
        if (seeds.Count == 0)
            return new FeaturesOutcome(plan, catalogue.Features, SemanticFailure.None, null,
                null, false, TimeSpan.Zero);

        var response = await _provider.AskAsync(
            Request(seeds, catalogue.Features, model), ct);

        // A provider failure still reports cost and duration, because the call may have been
        // billed.
        if (!response.Ok)
            return new FeaturesOutcome(
                plan, catalogue.Features, response.Failure, response.Detail,
                response.CostUsd, response.CostIsNotional, response.Duration);

        // The seed ids handed to the parser are the same ones put in the prompt, so an id outside
        // this run is refused.
        var accepted = FeatureParser.Parse(
            response.Json,
            allowedSeedIds: seeds.Select(s => s.Id).ToList(),
            fingerprint: plan.Fingerprint,
            providerId: response.ProviderId,
            model: response.Model,
            nowUtc: _clock());

        // An answer that cannot be parsed is reported as Unparseable together with the cost, and
        // the stored features are kept.
        if (accepted is null)
            return new FeaturesOutcome(
                plan, catalogue.Features, SemanticFailure.Unparseable, null,
                response.CostUsd, response.CostIsNotional, response.Duration);

        // Keep the vocabulary stamp exact even if tagging and seeding disagreed.
        accepted = accepted with { Vocabulary = vocabulary };

        _store.Save(repositoryPath, catalogue with { Features = accepted });

        return new FeaturesOutcome(
            plan, accepted, SemanticFailure.None, null,
            response.CostUsd, response.CostIsNotional, response.Duration);
    }

    /// <summary>
    /// Records the user's own grouping. Hand-made: it is stamped as user-edited and
    /// keeps the previous fingerprint and vocabulary.
    /// </summary>
    public void SetUserFeatures(
        string repositoryPath, IReadOnlyList<FeatureDefinition> definitions)
    {
        // Match the parser's caps: the stored shape is the one rule.
        var capped = definitions
            .Where(d => !string.IsNullOrWhiteSpace(d.Name) && d.SeedIds.Count > 0)
            .Take(9)
            .ToList();
        // An empty or fully filtered list is ignored instead of wiping the stored features.
        if (capped.Count == 0) return;

        var catalogue = _store.Load(repositoryPath);
        var previous = catalogue.Features;

        _store.Save(repositoryPath, catalogue with
        {
            Features = new NorlaRix.Core.Semantic.AppFeatures
            {
                Definitions = capped,
                Fingerprint = previous?.Fingerprint ?? string.Empty,
                Vocabulary = previous?.Vocabulary
                             ?? DomainVocabulary.Empty,
                Model = string.Empty,
                ProviderId = string.Empty,
                EngineVersion = FeatureEngine.Version,
                ComputedUtc = _clock(),
                IsUserEdited = true,
            }
        });
    }

    private static IReadOnlyList<FeatureSeed> Seeds(StackReport stack, RoleMap? roles)
        => FeatureSeedTable.From(stack, DomainVocabularyReader.From(stack, roles), roles);

    private static SemanticRequest Request(
        IReadOnlyList<FeatureSeed> seeds, NorlaRix.Core.Semantic.AppFeatures? current, string? model)
        => new(
            FeatureEngine.SystemPrompt,
            FeatureEngine.BuildPayload(seeds, current),
            FeatureEngine.JsonSchema,
            model);
}
