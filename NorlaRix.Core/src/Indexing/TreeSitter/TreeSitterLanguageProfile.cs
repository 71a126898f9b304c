using NorlaRix.Core.Models;

namespace NorlaRix.Core.Indexing.TreeSitter;

/// <summary>
/// Describes one language to the shared
/// <see cref="TreeSitterIndexer"/> — grammar node-kind vocabulary and behavior toggles for
/// language-specific decisions captured in node kinds (not in raw text searching).
/// </summary>
public sealed class TreeSitterLanguageProfile
{
    /// <summary>Language name reported in index results (e.g. <c>typescript</c>).</summary>
    public required string DisplayName { get; init; }

    /// <summary>Grammar name passed to <see cref="global::TreeSitter.Language"/>.</summary>
    public required string TreeSitterName { get; init; }

    /// <summary>File extensions handled by this language.</summary>
    public required IReadOnlyCollection<string> Extensions { get; init; }

    /// <summary>Grammar node kind → symbol kind for declarations that introduce a named scope.</summary>
    public required IReadOnlyDictionary<string, SymbolKind> Declarations { get; init; }

    /// <summary>Node kind → field name.</summary>
    public IReadOnlyDictionary<string, string> NameFields { get; init; } = EmptyMap;

    /// <summary>
    /// Not read by the indexer itself. It is separate from FunctionValuedKinds, which gates
    /// declarations.
    /// </summary>
    public IReadOnlySet<string> FunctionValueKinds { get; init; } = EmptySet;

    /// <summary>Declaration kinds that open a scope for their children but record no
    /// symbol of their own.</summary>
    public IReadOnlySet<string> SilentKinds { get; init; } = EmptySet;

    /// <summary>Node kinds that contribute a namespace prefix and a namespace symbol. See <see cref="Capture.DeclarationCapture.ResolvePrefixName"/>.</summary>
    public IReadOnlySet<string> PrefixKinds { get; init; } = EmptySet;

    /// <summary>Declaration kinds that declare a symbol only where
    /// <see cref="Capture.DeclarationCapture.IsFunctionValued"/> accepts the node; otherwise
    /// they fall through to plain child traversal.</summary>
    public IReadOnlySet<string> FunctionValuedKinds { get; init; } = EmptySet;

    /// <summary>Node kinds that invoke something (call position context).</summary>
    public IReadOnlySet<string> CallKinds { get; init; } = EmptySet;

    /// <summary>
    /// Defaults to callee kinds of the form generic_function and template_function. A profile can
    /// override them.
    /// </summary>
    public IReadOnlySet<string> GenericCalleeKinds { get; init; } = new HashSet<string>(StringComparer.Ordinal) { "generic_function", "template_function" };

    public IReadOnlySet<string> CallArgumentKinds { get; init; } = EmptySet;

    public bool CaptureCallTypeArguments { get; init; }

    /// <summary>
    /// A flag read by the captures. The indexer never reads it.
    /// </summary>
    public bool FqcnStringArguments { get; init; }

    /// <summary>The grammar's member-access node kind; such a node carrying an argument list
    /// is recorded as a call. Null where the grammar has no such node.</summary>
    public string? CallSelectorKind { get; init; }

    /// <summary>Node kinds of import statements; their subtree is not walked further.</summary>
    public IReadOnlySet<string> ImportKinds { get; init; } = EmptySet;

    /// <summary>Node kinds that construct an object (instantiation position context).</summary>
    public IReadOnlySet<string> InstantiationKinds { get; init; } = EmptySet;

    public IReadOnlySet<string> ClassLiteralKinds { get; init; } = EmptySet;

    public IReadOnlySet<string> ObjectLiteralKinds { get; init; } = EmptySet;

    public IReadOnlySet<string> BlockArgumentKinds { get; init; } = EmptySet;

    public IReadOnlySet<string> ArgumentCompositionKinds { get; init; } = EmptySet;

    /// <summary>Node kinds that are JSX element containers, recorded through
    /// <see cref="Capture.ReferenceCapture.FromJsx"/> before their children are walked.</summary>
    public IReadOnlySet<string> JsxElementKinds { get; init; } = EmptySet;

    /// <summary>
    /// A flag read by the captures that govern import capture.
    /// </summary>
    public bool DottedImportModulePath { get; init; }

    /// <summary>Whether callable declarations also collect their declared annotations.</summary>
    public bool CaptureCallableAnnotations { get; init; }

    /// <summary>Whether decorators are also read off the declaration node itself.</summary>
    public bool CaptureHostDecoratorArgs { get; init; }

    /// <summary>Node kinds that are class-member (field-shaped) declarations.</summary>
    public IReadOnlySet<string> FieldKinds { get; init; } = EmptySet;

    /// <summary>Field kinds (<see cref="FieldKinds"/>) whose grammar node can name several
    /// fields at once — <c>int a, b, *ptr;</c> is one <c>field_declaration</c>.</summary>
    public IReadOnlySet<string> MultiDeclaratorFieldKinds { get; init; } = EmptySet;

    /// <summary>The declarator node kind of <see cref="MultiDeclaratorFieldKinds"/> nodes.</summary>
    public string DeclaratorKind { get; init; } = "variable_declarator";

    /// <summary>Node kinds that declare a variable.</summary>
    public IReadOnlySet<string> VariableNameKinds { get; init; } = EmptySet;

    /// <summary>
    /// Passed to the type-shape captures for base-type lookup.
    /// </summary>
    public IReadOnlySet<string> HeritageKinds { get; init; } = EmptySet;

    /// <summary>Node kind → field name under which a declaration's type is held directly.</summary>
    public IReadOnlyDictionary<string, string> FieldTypeFields { get; init; } = EmptyMap;

    /// <summary>Other node kinds a declaration's declared type can sit under.</summary>
    public IReadOnlySet<string> AnnotationHostKinds { get; init; } = EmptySet;

    /// <summary>Node kinds of decorators written as siblings of a declaration rather than
    /// underneath it.</summary>
    public IReadOnlySet<string> SiblingDecoratorKinds { get; init; } = EmptySet;

    /// <summary>Node kinds that wrap a declaration; decorators read off them are applied to
    /// the next declaration reached beneath them.</summary>
    public IReadOnlySet<string> DecoratorWrapperKinds { get; init; } = EmptySet;

    /// <summary>The grammar's decorator node kind.</summary>
    public string DecoratorKind { get; init; } = "decorator";

    /// <summary>Node kinds that hold a generic's type arguments.</summary>
    public IReadOnlySet<string> TypeArgumentKinds { get; init; } = new HashSet<string>(StringComparer.Ordinal) { "type_arguments", "template_argument_list" };

    /// <summary>The grammar's parameterized-type kinds (<c>generic_type</c>, <c>template_type</c> and the like).</summary>
    public IReadOnlyDictionary<string, string> ParameterizedTypeKinds { get; init; } = EmptyMap;

    /// <summary>
    /// Shared, read-only defaults. Profiles that set no value all reference these same empty
    /// instances.
    /// </summary>
    private static readonly IReadOnlySet<string> EmptySet = new HashSet<string>();
    private static readonly IReadOnlyDictionary<string, string> EmptyMap = new Dictionary<string, string>();
}
