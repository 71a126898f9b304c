using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Php;

/// <summary>Immutable bundle of PHP-specific scan data shared across passes.</summary>
internal sealed record PhpContext(
    RepoScan Scan,
    IReadOnlyList<ScannedFile> Files,
    string Composer,
    bool Deep,
    IReadOnlyList<TypeShape> Types,
    IReadOnlyList<CallFact> CallSites);
