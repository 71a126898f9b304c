namespace NorlaRix.Core.Models;

/// <summary>A condition under which an indexed call is made.</summary>
public sealed record CallCondition
{
    /// <summary>Normalized condition text used for filtering and display.</summary>
    public required string Text { get; init; }

    /// <summary>Condition kind: <c>if</c>, <c>else</c>, <c>switch</c>, <c>ternary</c>, <c>and</c>, <c>or</c>, <c>null</c>, <c>catch</c>, or <c>foreach</c>.</summary>
    public required string Kind { get; init; }

    /// <summary>True when the condition contains a logical negation.</summary>
    public bool Negated { get; init; }

    /// <summary>Human-readable condition text.</summary>
    public string Label => Kind switch
    {
        "else" => $"else ({Text})",
        "switch" => $"switch {Text}",
        "ternary" => Negated ? $"when not ({Text})" : $"when {Text}",
        "and" => $"when {Text}",
        "or" => Negated ? $"when not {Text}" : $"when {Text}",
        "null" => $"{Text}",
        "catch" => $"catch {Text}",
        "foreach" => $"foreach {Text}",
        _ => $"{Kind} {Text}"
    };
}
