namespace NorlaRix.Core.Models;

/// <summary>Static facts about one method invocation, extracted from source.</summary>
/// <remarks>
/// The most notable field is <see cref="StringArgs"/>: for calls like
/// <c>HasMany("sales_orders")</c> the string literal arguments carry embedded
/// table/column-name metadata. Additional argument facets (<see cref="ClassArgs"/>,
/// <see cref="ObjectKeys"/>, <see cref="TypeArgs"/>) capture items passed as typed
/// arguments rather than strings.
/// </remarks>
public sealed record CallFact
{
    /// <summary>The method name being called, e.g. <c>"HasMany"</c>.</summary>
    public required string Method { get; init; }

    /// <summary>The receiver expression, e.g. <c>"b"</c> in <c>b.HasMany(...)</c>.</summary>
    /// <remarks>Empty string when the call is unqualified.</remarks>
    public string Receiver { get; init; } = string.Empty;

    /// <summary>String literal argument values of the call.</summary>
    /// <remarks>For EF Core relationship configuration these are the expected
    /// table and column names: e.g. <c>HasForeignKey("ClientId")</c> carries
    /// the exact DB column name without any schema reflection.</remarks>
    public IReadOnlyList<string> StringArgs { get; init; } = Array.Empty<string>();

    /// <summary>Type names passed as arguments of the call.</summary>
    public IReadOnlyList<string> ClassArgs { get; init; } = Array.Empty<string>();

    /// <summary>Property / variable names inside object initializers (e.g. <c>new { X = ... }</c>).</summary>
    public IReadOnlyList<string> ObjectKeys { get; init; } = Array.Empty<string>();

    /// <summary>Type argument names from generic specialisations (e.g. <c>SetListProperty[Client, List[Invoice], Invoice]</c>).</summary>
    public IReadOnlyList<string> TypeArgs { get; init; } = Array.Empty<string>();

    /// <summary>Per-argument segments of the call.</summary>
    public IReadOnlyList<CallArgSegment> ArgSegments { get; init; } = Array.Empty<CallArgSegment>();

    /// <summary>Enclosing method invocations.</summary>
    public IReadOnlyList<CallAncestor> EnclosingCalls { get; init; } = Array.Empty<CallAncestor>();

    /// <summary>Full name (<c>Namespace.Type.Member</c>), or <see langword="null"/> for top-level statements.</summary>
    public string? EnclosingFullName { get; init; }

    /// <summary>Source file path where this call was found.</summary>
    public required string FilePath { get; init; }

    /// <summary>Line number of the call (1-based).</summary>
    public int Line { get; init; }
}

/// <summary>A single argument segment of a call.</summary>
public sealed record CallArgSegment(int ArgIndex, string Text, bool IsLiteral, string? Operator);

/// <summary>An enclosing method invocation.</summary>
public sealed record CallAncestor(string Method, int Line);
