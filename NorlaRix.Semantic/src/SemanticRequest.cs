namespace NorlaRix.Semantic;

/// <summary>
/// One bounded, pure model question. The framework pairs this with the caller's schema and
/// deterministic validation — the model proposes, it never applies (capability framework spec
/// §4). Read-only by construction: there is no file or resource parameter to write through.
///
/// • <see cref="SystemPrompt"/> carries the instruction plus the caller's JSON schema.
/// • <see cref="UserPayload"/> is the bounded context (e.g. the UI's visible text).
/// • <see cref="JsonSchema"/> is optional; when set it is enforced via structured outputs where the
///   backend supports it, and always revalidated deterministically afterwards.
/// • <see cref="Model"/> overrides the backend default when the caller needs a specific tier.
/// </summary>
public sealed record SemanticRequest(string SystemPrompt, string UserPayload, string? JsonSchema = null, string? Model = null);
