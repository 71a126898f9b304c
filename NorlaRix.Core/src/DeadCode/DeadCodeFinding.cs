using NorlaRix.Core.Models;

namespace NorlaRix.Core.DeadCode;

/// <summary>
/// One entry in a dead-code report. Carries enough information for the user
/// to make a decision (delete vs. investigate) without re-querying the
/// index. The detector is the producer; the CLI / API / VS Code panel are
/// the consumers.
/// </summary>
public sealed record DeadCodeFinding
{
    /// <summary>The symbol the finding flags as suspect.</summary>
    public required CodeSymbol Symbol { get; init; }

    /// <summary>The detector's subjective confidence.</summary>
    public required DeadCodeConfidence Confidence { get; init; }

    /// <summary>
    /// Short human-readable reason — used as the body of the SARIF
    /// <c>message.text</c>, the CLI's per-row note, and the VS Code panel
    /// row's tooltip. Examples: <c>"No callers, no references, not an
    /// entry point."</c>, <c>"Test helper, not invoked by any test."</c>.
    /// </summary>
    public required string Reason { get; init; }

    /// <summary>Detailed evidence breakdown — useful for tooling.</summary>
    public DeadCodeEvidence Evidence { get; init; } = default;

    /// <summary>
    /// Role the detector classified the symbol as. The CLI displays this as
    /// the row's category; the panel uses it to colour-code confidence
    /// badges; tests use it to assert classification decisions.
    /// </summary>
    public SymbolRole Role { get; init; }
}
