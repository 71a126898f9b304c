namespace NorlaRix.Core.Models;

public enum SymbolKind
{
    /// <summary>
    /// Unknown is the default when no other kind applies.
    /// </summary>
    Unknown,
    Namespace,
    Class,
    Interface,
    Struct,
    Enum,
    Record,
    /// <summary>
    /// Method is a member of a type; Function is declared outside one.
    /// </summary>
    Method,
    Constructor,
    Property,
    Field,
    Event,
    EnumMember,
    Delegate,
    Function,
    /// <summary>
    /// A conformance or capability shape that carries behaviour without being instantiated.
    ///
    /// Rust's <c>trait</c>, and Swift's <c>protocol</c> — the same idea with a different
    /// keyword, which is why they share a kind rather than each growing one. Declared
    /// separately because <see cref="Interface"/> was inferred from a name prefix, and a
    /// type catalogue that lists C#-style <c>IFoo</c> members beside Rust traits is wrong
    /// about both.
    /// </summary>
    Trait,
    /// <summary>
    /// A bare namespace, index module, or bare struct-like container.
    ///
    /// Rust's <c>mod</c>, Python's package <c>__init__</c>, and Node's required-folder and
    /// index containers all declare the enclosing unit rather than a class-like symbol.
    /// </summary>
    Module,

    /// <summary>
    /// A named type alias (Rust <c>type X = Y;</c>, Swift <c>typealias X = Y</c>,
    /// Kotlin <c>typealias X = Y</c>). Distinct from <see cref="Field"/>, which is a
    /// stored value rather than an alias for another type.
    /// </summary>
    TypeAlias,
    /// <summary>
    /// A synthetic source-of-truth node, not a written declaration.
    ///
    /// Several facts in an application's behaviour live in no class and no method — a
    /// Windows Forms window is the embedded XML inside a <c>.Designer.cs</c>, an HTML
    /// route is a string literal, configuration is a JSON file. Asking "what uses this"
    /// there is asking about behaviour that nothing in the codebase decides, and a graph
    /// edge is the honest way to say that once: the source-of-truth file becomes a node
    /// and every symbol that binds to it gets an edge.
    /// </summary>
    File,
    /// <summary>An annotation type declaration (Java's <c>@interface</c>).</summary>
    Annotation,
    /// <summary>An extension of another type (Swift, Kotlin and Dart <c>extension</c>).</summary>
    Extension,
}
