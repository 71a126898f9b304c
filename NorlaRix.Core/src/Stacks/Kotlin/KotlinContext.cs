/*
 * Immutable record grouping a repository scan with its files, manifest text, deep flag, type
 * shapes and call facts.
 */
using NorlaRix.Core.Models;

#pragma warning disable CS1591

namespace NorlaRix.Core.Stacks.Kotlin;

internal sealed record KotlinContext(
    RepoScan Scan,
    IReadOnlyList<ScannedFile> Files,
    string Manifest,
    bool Deep,
    IReadOnlyList<TypeShape> Types,
    IReadOnlyList<CallFact> CallSites);
