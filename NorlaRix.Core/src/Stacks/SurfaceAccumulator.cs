using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// Folds per-file and per-project signals into a few <see cref="ProjectSurface"/> flags. Kept
/// here so every pack extractor reports evidence the same way.
/// </summary>
internal sealed class SurfaceAccumulator
{
    /// <summary>
    /// Each key is a single flag; combined surfaces are split before storing, so confidence and
    /// evidence are tracked per flag.
    /// </summary>
    private readonly Dictionary<ProjectSurface, (Confidence Confidence, List<string> Evidence)> _map = new();
    private readonly List<string> _frameworks = new();
    private readonly List<TechnologyFact> _technologies = new();

    /// <summary>
    /// Records one named framework (e.g. "Spring Boot") — the architecture narrative renders the
    /// names, so an active surface needs its concrete framework too.
    /// </summary>
    public void Framework(string name)
    {
        if (!string.IsNullOrEmpty(name) && !_frameworks.Contains(name))
        {
            _frameworks.Add(name);
        }
    }

    /// <summary>
    /// Records a named technology with its role, optional host and port — the architecture
    /// narrative renders these directly instead of guessing from a dependency's wording.
    /// </summary>
    public void Technology(
        ProjectSurface surface, string name, TechnologyRole role, Confidence confidence,
        string evidence, string? host = null, int? port = null)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        // A fact is kept per single flag, so one call with two flags yields two facts under the
        // same name.
        foreach (var flag in Split(surface))
        {
            var index = _technologies.FindIndex(
                t => t.Surface == flag && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            var fresh = new TechnologyFact(flag, name, role, confidence, evidence, host, port);
            if (index < 0)
            {
                _technologies.Add(fresh);
            }
            else if (Ranks(fresh) > Ranks(_technologies[index]))
            {
                _technologies[index] = fresh;
            }
        }
    }

    private static int Ranks(TechnologyFact t)
        => (t.Role == TechnologyRole.Engine ? 2 : 0) + (t.Host != null ? 1 : 0);

    /// <summary>
    /// Surface is ordered by its name string, not its numeric value, so output order stays stable
    /// as flags are added.
    /// </summary>
    public IReadOnlyList<TechnologyFact> Technologies => _technologies
        .OrderBy(t => t.Surface.ToString(), StringComparer.Ordinal)
        .ThenBy(t => t.Role)
        .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
        .ToList();

    public void Add(ProjectSurface surface, Confidence confidence, string reason)
    {
        foreach (var flag in Split(surface))
        {
            if (!_map.TryGetValue(flag, out var entry))
            {
                _map[flag] = (confidence, new List<string> { reason });
                continue;
            }

            // Confidence only ever rises; a later weaker signal adds evidence but never lowers the
            // level.
            if (confidence > entry.Confidence)
            {
                entry.Confidence = confidence;
            }

            if (!entry.Evidence.Contains(reason))
            {
                entry.Evidence.Add(reason);
            }

            // The tuple is a copy, so the raised confidence must be written back; the evidence
            // list is shared and already updated.
            _map[flag] = entry;
        }
    }

    public IReadOnlyList<string> Frameworks => _frameworks;

    public ProjectSurface Surfaces => _map.Keys.Aggregate(ProjectSurface.None, (acc, f) => acc | f);

    public IReadOnlyList<SurfaceEvidence> Evidence => _map
        .Select(kv => new SurfaceEvidence(kv.Key, kv.Value.Confidence, kv.Value.Evidence))
        .OrderByDescending(e => e.Confidence)
        .ThenBy(e => e.Surface.ToString(), StringComparer.Ordinal)
        .ToList();

    private static IEnumerable<ProjectSurface> Split(ProjectSurface surface)
    {
        foreach (ProjectSurface candidate in Enum.GetValues<ProjectSurface>())
        {
            // HasFlag(None) is true for every value, so None is skipped to keep it out of the map.
            if (candidate != ProjectSurface.None && surface.HasFlag(candidate))
            {
                yield return candidate;
            }
        }
    }
}
