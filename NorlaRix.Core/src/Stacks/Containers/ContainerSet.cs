using System;
using System.Collections.Generic;
using System.Linq;

namespace NorlaRix.Core.Stacks.Containers;

/// <summary>
/// The output of repository container resolution: one explicit container per application,
/// plus the file→container map.
/// </summary>
/// <param name="Root">Absolute repository root.</param>
/// <param name="Containers">Explicit containers, declared-most first; the synthetic <c>&lt;repo-root&gt;</c> is appended last.</param>
/// <param name="Map">The file→container map backing <see cref="AppOf"/>.</param>
/// <param name="IndexedFileCount">Files holding a code chunk — the denominator for <see cref="Coverage"/>.</param>
/// <param name="AdjudicatedFileCount">Actual source files offered to the graph solver across all containers — the numerator.</param>
/// <param name="MergedReason">
/// Why this repository was treated as a single merged application. Empty for every ordinary set; when
/// set, <see cref="IsMultiApp"/> is false regardless of how many containers there are.
/// </param>
public sealed record ContainerSet(
   string Root,
   IReadOnlyList<Container> Containers,
   ContainerMap Map,
   int IndexedFileCount,
   int AdjudicatedFileCount,
   string MergedReason
) {
   /// <summary>The graph-coverage threshold.</summary>
   public const double MinCoverage = 0.6;

   /// <summary>Share of indexed files that were adjudicated; 0 when nothing was indexed.</summary>
   public double Coverage => IndexedFileCount == 0 ? 0d : (double)AdjudicatedFileCount / IndexedFileCount;

   /// <summary>
   /// Whether the repository holds more than one application: at least two non-synthetic containers,
   /// and no <see cref="MergedReason"/>.
   /// </summary>
   public bool IsMultiApp => MergedReason.Length == 0 && Containers.Count(c => !c.IsSynthetic) >= 2;

   /// <summary>Non-synthetic containers only. Synthetic ones never say anything factual.</summary>
   public IEnumerable<Container> Real => Containers.Where(c => !c.IsSynthetic);

   /// <summary>
   /// The id of the container a file belongs to, or <c>null</c> when the path is empty or the file
   /// falls to the synthetic <c>&lt;repo-root&gt;</c> container.
   /// </summary>
   public string? AppOf(string filePath) {
      // Null or empty paths return null before the map is consulted, so Map.Assign never sees
      // them.
      if (string.IsNullOrEmpty(filePath)) {
         return null;
      }

      // The path goes to the map exactly as given; nothing here normalises it.
      var id = Map.Assign(filePath);
      // The synthetic root is reported as null, so callers see "no application" rather than a
      // container that says nothing factual. This matches how Real and IsMultiApp leave synthetic
      // containers out.
      return id == "<repo-root>" ? null : id;
   }

   /// <summary>A set with no containers and <see cref="ContainerMap.Empty"/> — the safe fallback for a set that cannot be resolved.</summary>
   public static readonly ContainerSet Empty = new(
      string.Empty,
      Array.Empty<Container>(),
      ContainerMap.Empty,
      0,
      0,
      string.Empty);
}
