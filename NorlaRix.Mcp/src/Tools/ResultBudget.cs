using System.Globalization;
using NorlaRix.Mcp.Protocol;

namespace NorlaRix.Mcp.Tools;

/// <summary>
/// The last line of defence for the client's limit on the size of a single tool result.
///
/// It deliberately has only one response to an over-sized result: refuse it. It does not emit a truncated
/// payload, because a half-list that looks complete is a wrong answer carrying the authority of a right
/// one — far worse for an agent than no answer. An error at least tells the agent to try again
/// differently; an invalid result does not.
/// </summary>
internal static class ResultBudget
{
    /// <summary>
    /// Characters, not tokens — tokenising here would mean shipping a tokeniser.
    /// </summary>
    internal const int MaxChars = 70_000;

    /// <summary>
    /// Rough ratio used to report sizes to the agent in tokens.
    /// </summary>
    private const double CharsPerToken = 3.5;

    /// <summary>
    /// Length counts UTF-16 chars. Over the limit, the whole payload is replaced by the error JSON
    /// and never shortened.
    /// </summary>
    internal static string Enforce(string tool, string json)
        => json.Length > MaxChars ? TooLarge(tool, json.Length) : json;

    /// <summary>
    /// Whether an already-serialised payload would be delivered, so a caller holding the raw collection can
    /// go back for a smaller window rather than discard what it found.
    /// </summary>
    internal static bool Fits(string json) => json.Length <= MaxChars;

    /// <summary>
    /// The size an agent is actually told, in its own unit: tokens rather than characters, since agents
    /// reason about the limit in tokens.
    /// </summary>
    internal static string Oversize(string json) => $"the full result is about {Count(json.Length / CharsPerToken)} tokens, past what the client accepts";

    /// <summary>
    /// The refusal payload is a short fixed message plus advice, far below MaxChars, so it is never
    /// refused itself.
    /// </summary>
    private static string TooLarge(string tool, int chars)
    {
        // The cast truncates. For example, 105,000 chars / 3.5 = 30,000 tokens, and the limit
        // reported is 70,000 / 3.5 = 20,000.
        var approxTokens = (int)(chars / CharsPerToken);
        return ToolJson.Json(new
        {
            error = "response_too_large",
            tool,
            responseChars = chars,
            approxTokens,
            limitTokens = (int)(MaxChars / CharsPerToken),
            message = $"'{tool}' produced about {Count(chars / CharsPerToken)} tokens for this repository, past what "
                + $"the client will accept, so none of it would have reached you. Nothing was truncated — "
                + $"ask a narrower question instead.",
            howToScope = Advice(tool)
        });
    }

    /// <summary>
    /// Truncates toward zero and uses invariant group separators, so 28571.4 prints as "28,571" on
    /// any machine locale.
    /// </summary>
    private static string Count(double value) => ((int)value).ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>Per-tool advice on asking a narrower question.</summary>
    private static string Advice(string tool) => tool switch
    {
        "get_relationships" => "Drop scope:'project' and pass a 'symbol' for its neighbourhood, or call "
            + "get_project_flow, which is the summarised whole-project view this one expands.",
        "get_project_flow" => "Expand one role at a time — expand:'Service' rather than expand:'all' — or "
            + "drill with focus:'role:<Role>'. find_boundary_users answers 'who touches this seam' directly.",
        "get_file_tree" => "Call get_overview for the top-level layout, or get_file_details / inspect a "
            + "subtree once you know which part you need.",
        "get_data_model" => "Ask about the entities you care about with find_definition or get_relationships "
            + "instead of the whole model.",
        "find_dead_code" or "find_pivots" => "Pass a smaller 'limit'.",
        "detect_stack" => "The stack report is whole-repository by nature; get_overview is the smaller "
            + "orientation call.",
        _ => "Narrow the request — a smaller limit, a single file or symbol, or a more specific scope."
    };
}
