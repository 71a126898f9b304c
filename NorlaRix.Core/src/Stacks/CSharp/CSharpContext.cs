/*
 * Groups a repository scan, type shapes, manifest text, a Deep flag and call-site facts into one
 * record.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.CSharp;

internal sealed record CSharpContext(
    RepoScan Scan,
    IReadOnlyList<TypeShape> Types,
    string Manifest,
    bool Deep,
    IReadOnlyList<CallFact> CallSites);
