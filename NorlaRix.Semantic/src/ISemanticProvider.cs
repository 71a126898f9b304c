namespace NorlaRix.Semantic;

/// <summary>Asks one bounded question of whatever model backend is available.</summary>
public interface ISemanticProvider
{
    /// <summary>True when a backend resolves right now.</summary>
    bool IsAvailable { get; }

    /// <summary>The backend's human name, empty when none resolves.</summary>
    string DisplayName { get; }

    /// <summary>The command line a run would start, for display only; nothing is run.</summary>
    string Describe(SemanticRequest request);

    Task<SemanticResponse> AskAsync(SemanticRequest request, CancellationToken ct = default);
}
