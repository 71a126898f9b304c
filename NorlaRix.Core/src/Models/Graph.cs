
namespace NorlaRix.Core.Models;

// -----------------------------------------------------------------------------
// Layer 1 model: TypeShape — the universal vocabulary shared by all languages.
// Each extractor emits TypeShape values; framework recognizers (Layer 2) match
// on these shapes, not on raw AST node kinds.
// -----------------------------------------------------------------------------

/// <summary>
/// Universal per-type description. Captures what a type-shaped extractor saw —
/// the simple name, URL dispatch annotations, language decorators, declared
/// fields. Recognizers consume these; recognizers own behaviour like "FastAPI
/// route handler" or "Django view"; the extractor never sees that distinction.
/// </summary>
public sealed record TypeShape
{
    public required string Name { get; init; }
    public required string FullName { get; init; }
    public required string FilePath { get; init; }
    public required SymbolKind Kind { get; init; }
    /// <summary>
    /// Stays 0 when the extractor does not set it.
    /// </summary>
    public int Line { get; init; }

    /// <summary>
    /// Base-class / implemented-interface names, in order.
    /// </summary>
    public IReadOnlyList<string> BaseTypes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Marker annotations — Java `@RestController`, C# attributes and the like.
    /// Display names only; full arguments live on the decorators.
    /// </summary>
    public IReadOnlyList<string> Annotations { get; init; } = Array.Empty<string>();

    /// <summary>
    /// URL-dispatch decorators / annotations with captured arguments. A .NET
    /// `[HttpGet("/health")]`, a Python `@app.get("/health")`, and a Java
    /// `@GetMapping("/health")` all emit a `DecoratorShape` with name `HttpGet`
    /// (or framework-idiomatic equivalent `get`/`GetMapping`) and string args
    /// `["/health"]`.
    /// </summary>
    public IReadOnlyList<DecoratorShape> Decorators { get; init; } = Array.Empty<DecoratorShape>();

    /// <summary>
    /// Field slots with declared types and decorators.
    /// </summary>
    public IReadOnlyList<FieldShape> Fields { get; init; } = Array.Empty<FieldShape>();
}

/// <summary>
/// A URL-dispatch / framework decorator captured with its arguments. Within the
/// model, ``Name`` is the canonical framework-idiomatic name (the C# attribute
/// `HttpGetAttribute` is emitted as `HttpGet`; the Python decorator `@app.get`
/// is emitted as `get`; the Java `@GetMapping` is emitted as `GetMapping`).
/// Recognizers compare against any of these canonical names.
/// </summary>
public sealed record DecoratorShape(string Name, IReadOnlyList<string> Args)
{
    /// <summary>
    /// Defaults to empty and is not filled from the constructor's Args, so PositionalString,
    /// NamedStrings and ClassArgs see only what is set here.
    /// </summary>
    public IReadOnlyList<DecoratorArg> Arguments { get; init; } = Array.Empty<DecoratorArg>();

    /// <summary>
    /// Takes the first unnamed argument that has at least one string, skipping unnamed class-only
    /// arguments, and returns its first string. Given arguments (null, [], [Foo]) and (null,
    /// ["/health"], []), the result is "/health". It is null when no unnamed argument carries a
    /// string.
    /// </summary>
    public string? PositionalString =>
        Arguments.FirstOrDefault(a => a.Name is null && a.Strings.Count > 0)?.Strings[0];

    /// <summary>
    /// Only the first argument whose name matches, ignoring case, is used, so a later duplicate
    /// name is never read. Unnamed arguments never match a non-null name. The result is empty
    /// rather than null when nothing matches.
    /// </summary>
    public IReadOnlyList<string> NamedStrings(string name) =>
        Arguments.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))?.Strings
        ?? Array.Empty<string>();

    /// All class-type arguments on the decorator, across all Arguments
    /// entries. Covers both unnamed `UseMiddleware<X>`-style decorators (a
    /// class_ref positional) and named ones (`Function(handler=T)` etc.).
    public IReadOnlyList<string> ClassArgs =>
        Arguments.SelectMany(a => a.Classes).ToList();
}

/// <summary>One named argument within a DecoratorShape — the unified arg/field shape.</summary>
public sealed record DecoratorArg(
    string? Name,
    IReadOnlyList<string> Strings,
    IReadOnlyList<string> Classes);

/// <summary>
/// A class field slot. Type-name + every decorator chained on it; recognizers
/// classify by which decorator names appear. When the assignment is a call
/// (`Field(min_length=1)`), the called method lands in AssignedCall and the
/// call's identifiers in CallArgs.
/// </summary>
public sealed record FieldShape
{
    public required string Name { get; init; }
    public string? RawType { get; init; }
    public IReadOnlyList<string> Annotations { get; init; } = Array.Empty<string>();
    public IReadOnlyList<DecoratorShape> Decorators { get; init; } = Array.Empty<DecoratorShape>();
    /// <summary>
    /// Holds only the called method. The call's identifiers go to CallArgs, which stays empty when
    /// nothing is set.
    /// </summary>
    public string? AssignedCall { get; init; }
    public IReadOnlyList<string> CallArgs { get; init; } = Array.Empty<string>();
    public int Line { get; init; }
}
