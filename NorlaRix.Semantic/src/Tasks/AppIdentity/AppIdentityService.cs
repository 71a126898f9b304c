/*
 * Works out an application's name and kind. It builds a domain vocabulary from the stack report
 * and optional role map, and lets AppIdentityPlan decide from the stored identity, that vocabulary
 * and the engine version whether a new answer is needed. If one is, it asks the provider. A parsed
 * answer is saved into the repository's semantic catalogue together with the vocabulary it was
 * computed from, while provider or parse failures hand back the stored identity. SetUserName
 * overwrites the name directly without a provider call, marking the identity as user-edited and
 * keeping its earlier fingerprint and vocabulary.
 */
namespace NorlaRix.Semantic.Tasks.AppIdentity;

using NorlaRix.Core.Relationships;
using NorlaRix.Core.Semantic;
using NorlaRix.Core.Stacks;

public sealed class AppIdentityService
{
    private ISemanticProvider _provider;
    private ISemanticStore _store;
    private readonly Func<DateTimeOffset> _clock;

    public AppIdentityService(ISemanticProvider provider, ISemanticStore store, Func<DateTimeOffset>? clock = null)
    {
        _provider = provider;
        _store = store;
        _clock = clock ?? (static () => DateTimeOffset.UtcNow);
    }

    public ISemanticProvider Provider => _provider;

    /// <summary>
    /// Evaluates exactly as RefreshAsync does, from the stored identity, fresh vocabulary and
    /// engine version, but makes no provider call.
    /// </summary>
    public IdentityPlan Plan(string repositoryPath, StackReport stack, RoleMap? roles = null)
    {
        AppIdentity? current = _store.Load(repositoryPath).App;
        return AppIdentityPlan.Evaluate(current, DomainVocabularyReader.From(stack, roles), SemanticEngine.Version);
    }

    /// <summary>
    /// Resolve the provider's command line the way a run would, for display only.
    /// </summary>
    public string Describe(string repositoryPath, StackReport stack, RoleMap? roles = null)
    {
        SemanticCatalogue catalogue = _store.Load(repositoryPath);
        DomainVocabulary vocabulary = DomainVocabularyReader.From(stack, roles);
        // The stored identity goes into the request, so the displayed command carries the same
        // previous answer a refresh would send; the model is left unset.
        return _provider.Describe(Request(vocabulary, catalogue.App, null));
    }

    public async Task<IdentityOutcome> RefreshAsync(
        string repositoryPath, StackReport stack, string? model = null, RoleMap? roles = null,
        CancellationToken ct = default)
    {
        SemanticCatalogue catalogue = _store.Load(repositoryPath);
        DomainVocabulary vocabulary = DomainVocabularyReader.From(stack, roles);
        IdentityPlan plan = AppIdentityPlan.Evaluate(catalogue.App, vocabulary, SemanticEngine.Version);
        // When the plan rules out computing, nothing is asked and the outcome carries a null
        // identity, no failure and zero cost and duration.
        if (!plan.CanCompute)
            return new IdentityOutcome(plan, null, SemanticFailure.None, null, null, false, TimeSpan.Zero);

        SemanticResponse response = await _provider.AskAsync(Request(vocabulary, catalogue.App, model), ct);
        // Failures return the stored identity so the previous name stays available.
        if (!response.Ok)
            return new IdentityOutcome(plan, catalogue.App, response.Failure, response.Detail,
                response.CostUsd, response.CostIsNotional, response.Duration);

        // The fingerprint computed by the plan is recorded on the parsed identity, tying the
        // answer to the facts that produced it.
        AppIdentity? identity = IdentityParser.Parse(response.Json, plan.Fingerprint, response.ProviderId, response.Model, _clock());
        if (identity is null)
            return new IdentityOutcome(plan, catalogue.App, SemanticFailure.Unparseable, null,
                response.CostUsd, response.CostIsNotional, response.Duration);

        // The parser leaves Vocabulary unset, so it is added here, storing exactly the vocabulary
        // that was sent in the request.
        _store.Save(repositoryPath, catalogue with { App = identity with { Vocabulary = vocabulary } });
        return new IdentityOutcome(plan, identity, SemanticFailure.None, null,
            response.CostUsd, response.CostIsNotional, response.Duration);
    }

    /// <summary>The human corrected the name.</summary>
    public void SetUserName(string repositoryPath, string name, string? kind = null)
    {
        string trimmed = name.Trim();
        // Blank or whitespace-only names return without touching the store.
        if (trimmed.Length == 0) return;

        SemanticCatalogue catalogue = _store.Load(repositoryPath);
        AppIdentity? existing = catalogue.App;
        // The user's name replaces the identity wholesale. It is cut to 60 characters and
        // right-trimmed. A null or unknown kind falls back to the existing kind, or "other" when
        // there is none. Evidence is cleared, confidence is set to High, and model and provider
        // are blanked. Fingerprint and vocabulary carry over from any existing identity.
        _store.Save(repositoryPath, catalogue with
        {
            App = new AppIdentity
            {
                Name = trimmed.Length > 60 ? trimmed[..60].TrimEnd() : trimmed,
                Kind = AppDomainKinds.IsKnown(kind) ? kind! : existing?.Kind ?? "other",
                Evidence = Array.Empty<string>(),
                Confidence = IdentityConfidence.High,
                Fingerprint = existing?.Fingerprint ?? string.Empty,
                Vocabulary = existing?.Vocabulary ?? DomainVocabulary.Empty,
                Model = string.Empty,
                ProviderId = string.Empty,
                EngineVersion = SemanticEngine.Version,
                ComputedUtc = _clock(),
                IsUserEdited = true,
            },
        });
    }

    /// <summary>
    /// Describe and RefreshAsync both build their requests here from the same system prompt,
    /// payload and schema.
    /// </summary>
    private static SemanticRequest Request(DomainVocabulary vocabulary, AppIdentity? current, string? model)
        => new(SemanticEngine.SystemPrompt, SemanticEngine.BuildPayload(vocabulary, current), SemanticEngine.JsonSchema, model);
}
