/*
 * An immutable record of string lists naming the types, base classes and annotations a pack treats
 * as infrastructure extension points, grouped by area such as database, external API, queue,
 * cache, storage, auth, jobs and UI. Every list starts as an empty array, so a pack sets only the
 * groups it needs with initializer syntax and readers never meet null.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// Library-specific extension points — types or base classes consumers are expected
/// to subclass in their own code — that this pack focuses on (e.g. a database
/// context base, an external HTTP-client base, a scheduled-job base).
/// </summary>
public sealed record InfraSeams
{
    /// <summary>
    /// Shared instance with all lists empty; a `with` expression on it yields a copy that fills in
    /// only some groups.
    /// </summary>
    public static readonly InfraSeams None = new();

    /// <summary>
    /// Plain type names per area; the groups below hold base classes and annotations instead.
    /// </summary>
    public IReadOnlyList<string> DbTypes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ExternalApiTypes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> QueueTypes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> CacheTypes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> StorageTypes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> AuthTypes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> JobTypes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Record equality compares these lists by reference, so equal contents in separate lists are
    /// not equal.
    /// </summary>
    public IReadOnlyList<string> DbBases { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> DbAnnotations { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ApiBases { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ApiTypes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ApiAnnotations { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> UiBases { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> AuthBases { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> AuthAnnotations { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> JobBases { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> JobAnnotations { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> QueueAnnotations { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> CacheAnnotations { get; init; } = Array.Empty<string>();
}
