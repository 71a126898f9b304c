namespace NorlaRix.Desktop.Services.Live;

/// <summary>
/// What <c>GET /state</c> and the <c>state</c> event report of the window: the project it holds (a
/// client such as <c>dallazo open</c> reads <c>has_project</c> and <c>project_path</c>), whether it
/// is indexing, and where the user is.
/// </summary>
public sealed record LiveState(
    bool HasProject,
    string ProjectPath,
    string ProjectName,
    bool IsIndexing,
    string? Branch,
    bool HasFlow,
    string? Tab,
    string? Focus,
    string? App);

/// <summary>The answer to a reveal or an open request: whether the window did it, and why not.</summary>
public sealed record RevealResult(bool Ok, string Message);
