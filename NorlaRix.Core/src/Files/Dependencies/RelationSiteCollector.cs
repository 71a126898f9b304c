using NorlaRix.Core.Common;
using NorlaRix.Core.Relationships;

namespace NorlaRix.Core.Files.Dependencies;

/// <summary>
/// Collects <see cref="RelationSite"/> during the same pass that feeds
/// <see cref="DependencyAccumulator"/>. Bounded memory.
/// </summary>
public sealed class RelationSiteCollector(string? only = null)
{
    private const int PerFileCap = 4_000;
    private const int TotalCap = 200_000;

    /// <summary>
    /// Normalised once here, so Note compares every incoming file with an ordinal match.
    /// </summary>
    private readonly string? _only = only is null ? null : PathPolicy.JoinKey(only);
    private readonly HashSet<(string File, int Line, RelationKind Kind, string OtherFile)> _seen = [];
    private readonly List<RelationSite> _sites = [];
    private readonly Dictionary<string, int> _perFile = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>True when caps forced drops.</summary>
    public bool Truncated { get; private set; }

    /// <summary>
    /// Records one site: edge <paramref name="from"/>→<paramref name="to"/>, evidence at
    /// <paramref name="file"/>:<paramref name="line"/>. Orientation is derived from
    /// <paramref name="file"/> and <paramref name="from"/> so the card reads outgoing vs incoming.
    /// </summary>
    public void Note(
        string from,
        string to,
        RelationKind kind,
        string via,
        string? file,
        int line)
    {
        // A site needs a real location; the accumulator's default line 0 records nothing.
        if (file is null || line <= 0)
        {
            return;
        }

        var filePath = PathPolicy.JoinKey(file);
        if (_only is not null && !string.Equals(filePath, _only, StringComparison.Ordinal))
        {
            return;
        }

        // The total cap is checked before the duplicate check, so once full even repeats set
        // Truncated.
        if (_sites.Count >= TotalCap)
        {
            Truncated = true;
            return;
        }

        // Evidence in the from file reads as outgoing; anywhere else it is incoming and the other
        // end is from.
        var outgoing = string.Equals(filePath, PathPolicy.JoinKey(from), StringComparison.Ordinal);
        var otherFile = outgoing ? to : from;
        if (!_seen.Add((filePath, line, kind, otherFile)))
        {
            return;
        }

        // The per-file cap comes after the duplicate check, so repeats don't use up a file's
        // budget.
        if (_perFile.GetValueOrDefault(filePath) >= PerFileCap)
        {
            Truncated = true;
            return;
        }

        _perFile[filePath] = _perFile.GetValueOrDefault(filePath) + 1;
        _sites.Add(new RelationSite(file, line, kind, via, otherFile, outgoing));
    }

    /// <summary>Drops sites whose edge belongs to a withheld file pair.</summary>
    public void Prune(IReadOnlyCollection<(string From, string To)> pairs)
    {
        if (pairs.Count == 0 || _sites.Count == 0)
        {
            return;
        }

        // Each withheld pair is normalised the same way the site ends are below, so raw and
        // JoinKey paths compare equal.
        HashSet<(string File, string OtherFile)> reject = [];
        foreach (var (from, to) in pairs)
        {
            reject.Add((PathPolicy.JoinKey(from), PathPolicy.JoinKey(to)));
        }

        _sites.RemoveAll(s =>
        {
            var file = PathPolicy.JoinKey(s.File);
            var other = PathPolicy.JoinKey(s.OtherFile);
            // An incoming site is flipped back to (from, to) before the lookup, so both
            // orientations of a withheld edge go.
            return reject.Contains(s.Outgoing ? (file, other) : (other, file));
        });
    }

    /// <summary>Sites sorted deterministically by file, then line.</summary>
    public IReadOnlyList<RelationSite> Sites() =>
        _sites.OrderBy(s => s.File, StringComparer.OrdinalIgnoreCase)
            .ThenBy(s => s.Line)
            .ToList();
}
