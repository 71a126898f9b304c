using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Scala;

/// <summary>Everything a conventions detector is given about one project.</summary>
internal sealed record ScalaContext(
    RepoScan Scan,
    IReadOnlyList<ScannedFile> Files,
    string? Manifest,
    bool Deep,
    IReadOnlyList<TypeShape> Types,
    IReadOnlyList<CallFact> CallSites);
