/*
 * Groups a repository scan, its files, a manifest string, a deep flag and type shapes into one
 * positional record.
 */
namespace NorlaRix.Core.Stacks.Python;

internal sealed record PythonContext(
    RepoScan Scan,
    System.Collections.Generic.IReadOnlyList<ScannedFile> Files,
    string Manifest,
    bool Deep,
    System.Collections.Generic.IReadOnlyList<NorlaRix.Core.Models.TypeShape> Types);
