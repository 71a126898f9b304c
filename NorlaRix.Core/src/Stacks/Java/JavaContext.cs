/*
 * Groups a repo scan, its type shapes, manifest text and a deep flag into one value-compared
 * record.
 */
using NorlaRix.Core.Models;
using System.Collections.Generic;

namespace NorlaRix.Core.Stacks.Java;

internal sealed record JavaContext(
    RepoScan Scan,
    IReadOnlyList<TypeShape> Types,
    string Manifest,
    bool Deep);
