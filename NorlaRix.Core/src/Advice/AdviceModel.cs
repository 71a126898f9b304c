namespace NorlaRix.Core.Advice;

/// <summary>
/// One check that can raise advice: its id, its group, its display priority and the text shown for it.
/// </summary>
/// <param name="Id">The check's stable name, as surfaced by <c>-judge-code</c>.</param>
/// <param name="Category">The group the check belongs to.</param>
/// <param name="Priority">Display order within the tool's whole output, most urgent first.</param>
/// <param name="Title">The bold label shown for the check.</param>
/// <param name="Advice">The plain-language guidance shown beneath the title.</param>
/// <param name="Limits">What a clean result cannot tell you about this check.</param>
/// <param name="Icon">The category glyph (emoji is Unicode-native, so literals are allowed).</param>
public sealed record AdviceCheck(
    string Id,
    AdviceCategory Category,
    AdvicePriority Priority,
    string Title,
    string Advice,
    string Limits,
    string Icon);

/// <summary>
/// One measured fact behind raised advice: <em>which</em> entity tripped the check, and
/// <em>why</em>. A check raises advice only when its signal clears a bar it owns — a long function,
/// several widely separated git clusters, a type behind a widely used concept — so the output must
/// name <em>where</em> the measured thing is and <em>what</em> it measured, not only that something
/// somewhere did. Owned by this presentation model rather than a lexical/store type, so an analyzer
/// never leaks a dependency on the store's own shapes.
/// </summary>
/// <param name="File">The file holding the evidence.</param>
/// <param name="Symbol">The definition that tripped (empty when the signal is file-scoped).</param>
/// <param name="Line">Its declaration line, 1-based; 0 when unknown or file-scoped.</param>
/// <param name="Reason">The measurement, worded from the underlying number.</param>
public sealed record AdviceEvidence(string File, string Symbol, int Line, string Reason);
