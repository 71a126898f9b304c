using NorlaRix.Core.Models;

namespace NorlaRix.Core.DeadCode;

/// <summary>How much we trust a "dormant" finding.</summary>
public enum DeadCodeConfidence
{
    /// <summary>Private/local symbol with no resolved call — almost certainly dead.</summary>
    High,
    /// <summary>No resolved call and visibility unknown, or a high finding resting only on approximate call resolution.</summary>
    Medium,
    /// <summary>Looks unused, but it's a public/exported or virtual/override symbol that may be reached externally or dynamically.</summary>
    Low
}

/// <summary>
/// What kind of evidence a dormant finding rests on. This is the provenance that lets a consumer
/// tell "we looked for a caller and found none" apart from "there was a caller, but no call site
/// actually resolves to this definition" — the latter is a weak inference and must never be treated
/// as certainty. Absent or <see cref="Unknown"/> means the analysis ran without resolved call edges.
/// </summary>
public enum DeadCodeEvidence
{
    /// <summary>No call evidence was available for this repository — an honest "unknown", not "dead".</summary>
    Unknown,
    /// <summary>No call site anywhere in the corpus names this symbol — the decisive shape of dead code.</summary>
    NameNeverCalled,
    /// <summary>
    /// Calls to this name exist, but none can be attributed to this definition: every call site
    /// resolves elsewhere, to a same-named declaration in another file. Still only a lead — the index
    /// is approximate — which is why findings of this kind are never graded <see cref="DeadCodeConfidence.High"/>.
    /// </summary>
    CallsResolveElsewhere
}

/// <summary>A symbol with no resolved call site that nevertheless looks like it should have one.</summary>
public sealed record DeadCodeFinding
{
    /// <summary>The definition.</summary>
    public required CodeSymbol Symbol { get; init; }

    /// <summary>
    /// How to trust this finding, after applying the known-noisy categories (virtual/override,
    /// public API) as down-graders — see <see cref="DeadCodeReport.Findings"/>.
    /// </summary>
    public required DeadCodeConfidence Confidence { get; init; }

    /// <summary>Human-readable explanation of why it's flagged and why the confidence was set as it is.</summary>
    public required string Reason { get; init; }

    /// <summary>
    /// What the finding is based on — see <see cref="DeadCodeEvidence"/>. Defaults to
    /// <see cref="DeadCodeEvidence.NameNeverCalled"/> so findings created without call evidence (the
    /// historical behaviour) keep their meaning.
    /// </summary>
    public DeadCodeEvidence Evidence { get; init; } = DeadCodeEvidence.NameNeverCalled;

    /// <summary>
    /// The structural role of the file the symbol lives in — see <see cref="FileRole"/>. A private,
    /// unexported function is dormant because nothing can reach it; a CLI command registered by
    /// convention is not, so the consumer needs to know which it is when interpreting the finding.
    /// </summary>
    public SymbolRole Role { get; init; }
}

/// <summary>
/// A dead-code report: the findings plus the corpus exclusions that scoped it.
///
/// <para>
/// The report is a static lead, not certainty — a <i>public</i> symbol may be an external
/// API surface and a virtual/override one may be reached dynamically — so it surfaces its exclusions
/// rather than passing itself off as a verdict.
/// </para>
/// </summary>
public sealed record DeadCodeReport
{
    /// <summary>Every definition with no resolved call site, most confident first.</summary>
    public IReadOnlyList<DeadCodeFinding> Findings { get; init; } = Array.Empty<DeadCodeFinding>();

    /// <summary>How many corpus files the filter excluded (packaged libraries, compiled output, fixtures, caches).</summary>
    public int ExcludedFileCount { get; init; }

    /// <summary>Number of callable definitions actually analysed — with <see cref="ExcludedFileCount"/>, the whole picture.</summary>
    public int AnalyzedCallableCount { get; init; }

    /// <summary>Convenience count.</summary>
    public int Count => Findings.Count;

    /// <summary>
    /// How many findings rest only on <see cref="DeadCodeEvidence.CallsResolveElsewhere"/> — a same-named
    /// call exists but resolves to another definition. Zero whenever the analysis ran without call
    /// evidence; surfaced so a report can state how many findings carry only weak provenance.
    /// </summary>
    public int ResolvedElsewhereCount =>
        Findings.Count(f => f.Evidence == DeadCodeEvidence.CallsResolveElsewhere);

    /// <summary>An empty report (e.g. when the graph has no extracted symbols or calls).</summary>
    public static readonly DeadCodeReport Empty = new();
}
