using System.Text.Json.Serialization;

namespace NorlaRix.Core.Advice;

/// <summary>
/// Everything one <c>advice</c> run knows: what it found, which checks came back clear, which
/// checks could not run, what was dismissed, and how far the run reached.
/// </summary>
public sealed record AdviceReport(
    IReadOnlyList<AdviceFinding> Findings,
    IReadOnlyList<string> Clear,
    IReadOnlyList<AdviceSkip> CouldNotRun,
    IReadOnlyList<AdviceDismissal> Dismissed,
    AdviceScope Scope)
{
    /// <summary>
    /// A report with no outcomes at all.
    /// </summary>
    public static AdviceReport Empty { get; } =
        new([], [], [], [], AdviceScope.Empty);

    /// <summary>
    /// Findings ordered by their check's <c>Priority</c>, then by its <c>Category</c>.
    /// Findings whose check is not in the catalogue are left out.
    /// </summary>
    public IEnumerable<AdviceFinding> InPriorityOrder =>
        Findings
            .Select(f => (Finding: f, Check: AdviceCatalog.Find(f.CheckId)))
            .Where(x => x.Check is not null)
            .OrderBy(x => (int)x.Check!.Priority)
            .ThenBy(x => (int)x.Check!.Category)
            .Select(x => x.Finding);

    /// <summary>
    /// Keeps the order of Findings rather than priority order, and drops findings whose check is
    /// not in the catalogue, the same way InPriorityOrder does.
    /// </summary>
    public IEnumerable<AdviceFinding> For(AdviceCategory category) =>
        Findings.Where(f =>
        {
            // A check id missing from the catalogue yields null here, and the null test below
            // excludes that finding instead of throwing.
            var check = AdviceCatalog.Find(f.CheckId);
            return check is not null && check.Category == category;
        });

    /// <summary>
    /// Whether every check in the catalogue produced an outcome - a finding, a clear result, or a
    /// reason it could not run.
    /// </summary>
    public bool IsComplete => Findings.Count + Clear.Count + CouldNotRun.Count == AdviceCatalog.All.Count;

    /// <summary>The category of the first finding in priority order, or <c>null</c> if there is none.</summary>
    [JsonIgnore]
    public AdviceCategory? Landing =>
        InPriorityOrder.Select(f => (AdviceCategory?)AdviceCatalog.Find(f.CheckId)!.Category).FirstOrDefault();
}
