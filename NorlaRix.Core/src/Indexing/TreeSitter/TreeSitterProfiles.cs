/*
 * Holds one static, read-only profile per supported language. Each profile tells the tree-sitter
 * indexer which grammar to load, which file extensions route to it, and which syntax node kind
 * names act as declarations, calls, fields, heritage, imports or decorators. The profiles are
 * plain data, built when the type initializes by three helpers that turn tuples and string lists
 * into dictionaries and sets. Static initializers run in textual order. So the shared TypeScript
 * sets must come before the profiles that read them, and the All list must come after every
 * profile it names. No two profiles here claim the same extension.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Indexing.TreeSitter;

/// <summary>
/// Bundled <see cref="TreeSitterLanguageProfile"/> instances, one per
/// supported language, each mapping syntax node kinds to their roles.
/// </summary>
public static class TreeSitterProfiles
{
    /// <summary>
    /// In the Python grammar a class's base list is an argument_list node, so that kind serves as
    /// heritage. Subscript nodes such as List[int] are parameterized types, with the base type read
    /// from their value field. Decorated classes and functions sit inside a decorated_definition
    /// wrapper, which is listed apart from the declaration kinds it encloses.
    /// </summary>
    public static readonly TreeSitterLanguageProfile Python = new()
    {
        DisplayName = "Python",
        TreeSitterName = "python",
        Extensions = new[] { ".py", ".pyi" },
        Declarations = Decl(
            ("class_definition", SymbolKind.Class),
            ("function_definition", SymbolKind.Function)),
        CallKinds = Set("call"),
        FieldKinds = Set("assignment"),
        HeritageKinds = Set("argument_list"),
        ParameterizedTypeKinds = Map(("subscript", "value")),
        ImportKinds = Set("import_statement", "import_from_statement"),
        DottedImportModulePath = true,
        DecoratorWrapperKinds = Set("decorated_definition"),
    };

    /// <summary>
    /// The same three kinds (variable_declarator, assignment_expression, pair) appear both as
    /// declarations and as FunctionValuedKinds. FunctionValueKinds lists the four
    /// function-expression nodes they are paired with, as in const f = () =&gt; {}, obj.m =
    /// function () {} and { m: () =&gt; {} }. JSX element kinds are included because .jsx files
    /// route to this profile.
    /// </summary>
    public static readonly TreeSitterLanguageProfile JavaScript = new()
    {
        DisplayName = "JavaScript",
        TreeSitterName = "javascript",
        Extensions = new[] { ".js", ".jsx", ".mjs", ".cjs" },
        Declarations = Decl(
            ("class_declaration", SymbolKind.Class),
            ("function_declaration", SymbolKind.Function),
            ("generator_function_declaration", SymbolKind.Function),
            ("method_definition", SymbolKind.Method),
            ("variable_declarator", SymbolKind.Function),
            ("assignment_expression", SymbolKind.Method),
            ("pair", SymbolKind.Method)),
        FunctionValueKinds = Set(
            "arrow_function", "function", "function_expression", "generator_function"),
        FunctionValuedKinds = Set("variable_declarator", "assignment_expression", "pair"),
        CallKinds = Set("call_expression"),
        JsxElementKinds = Set("jsx_opening_element", "jsx_self_closing_element"),
        InstantiationKinds = Set("new_expression"),
        ObjectLiteralKinds = Set("object"),
        ImportKinds = Set("import_statement"),
    };

    /// <summary>
    /// These sets are shared by the TypeScript and Tsx profiles, so they must stay above them.
    /// Static field initializers run top to bottom, and a set declared further down would still be
    /// null when those profiles are built.
    /// </summary>
    private static readonly IReadOnlySet<string> TsFieldKinds = Set("public_field_definition", "property_signature");
    private static readonly IReadOnlySet<string> TsHeritage = Set("class_heritage");
    /// <summary>
    /// One set instance fills both AnnotationHostKinds and SiblingDecoratorKinds in both TypeScript
    /// profiles.
    /// </summary>
    private static readonly IReadOnlySet<string> TsDecorators = Set("decorator");
    /// <summary>
    /// Holds the same three kinds that the JavaScript profile builds inline, but as one instance
    /// used by both TypeScript profiles.
    /// </summary>
    private static readonly IReadOnlySet<string> JsFunctionValued = Set("variable_declarator", "assignment_expression", "pair");

    /// <summary>
    /// Covers .ts, .mts and .cts only. JSX needs the separate tsx grammar, so .tsx files go to the
    /// Tsx profile. That is also why this profile has no JSX element kinds.
    /// </summary>
    public static readonly TreeSitterLanguageProfile TypeScript = new()
    {
        DisplayName = "TypeScript",
        TreeSitterName = "typescript",
        Extensions = new[] { ".ts", ".mts", ".cts" },
        Declarations = TypeScriptDecls(),
        FunctionValueKinds = Set(
            "arrow_function", "function", "function_expression", "generator_function"),
        FunctionValuedKinds = JsFunctionValued,
        CallKinds = Set("call_expression"),
        FieldKinds = TsFieldKinds,
        HeritageKinds = TsHeritage,
        AnnotationHostKinds = TsDecorators,
        SiblingDecoratorKinds = TsDecorators,
        CaptureHostDecoratorArgs = true,
        InstantiationKinds = Set("new_expression"),
        ObjectLiteralKinds = Set("object"),
        ImportKinds = Set("import_statement"),
    };

    /// <summary>
    /// Shares its DisplayName with the TypeScript profile. The two differ only in TreeSitterName,
    /// extension and JSX element kinds, so the display name alone cannot tell them apart.
    /// </summary>
    public static readonly TreeSitterLanguageProfile Tsx = new()
    {
        DisplayName = "TypeScript",
        TreeSitterName = "tsx",
        Extensions = new[] { ".tsx" },
        Declarations = TypeScriptDecls(),
        FunctionValueKinds = Set(
            "arrow_function", "function", "function_expression", "generator_function"),
        FunctionValuedKinds = JsFunctionValued,
        CallKinds = Set("call_expression"),
        FieldKinds = TsFieldKinds,
        HeritageKinds = TsHeritage,
        AnnotationHostKinds = TsDecorators,
        SiblingDecoratorKinds = TsDecorators,
        CaptureHostDecoratorArgs = true,
        JsxElementKinds = Set("jsx_opening_element", "jsx_self_closing_element"),
        InstantiationKinds = Set("new_expression"),
        ObjectLiteralKinds = Set("object"),
        ImportKinds = Set("import_statement"),
    };

    /// <summary>
    /// Each call builds a new dictionary, so TypeScript and Tsx each hold their own copy. Both
    /// internal_module and module map to Namespace, and method_signature gives interface members
    /// the Method kind. A kind listed twice here would make Decl throw during type initialization.
    /// </summary>
    private static Dictionary<string, SymbolKind> TypeScriptDecls() => Decl(
        ("class_declaration", SymbolKind.Class),
        ("abstract_class_declaration", SymbolKind.Class),
        ("interface_declaration", SymbolKind.Interface),
        ("enum_declaration", SymbolKind.Enum),
        ("type_alias_declaration", SymbolKind.TypeAlias),
        ("internal_module", SymbolKind.Namespace),
        ("module", SymbolKind.Namespace),
        ("function_declaration", SymbolKind.Function),
        ("generator_function_declaration", SymbolKind.Function),
        ("method_definition", SymbolKind.Method),
        ("method_signature", SymbolKind.Method),
        ("variable_declarator", SymbolKind.Function),
        ("assignment_expression", SymbolKind.Method),
        ("pair", SymbolKind.Method));

    /// <summary>
    /// The package_declaration prefix qualifies names in the file. field_declaration is both a
    /// field kind and a multi-declarator kind, with variable_declarator as the child kind: int a,
    /// b; holds two such children. Annotations sit inside the modifiers node, which is why
    /// modifiers is the annotation host.
    /// </summary>
    public static readonly TreeSitterLanguageProfile Java = new()
    {
        DisplayName = "Java",
        TreeSitterName = "java",
        Extensions = new[] { ".java" },
        PrefixKinds = Set("package_declaration"),
        ImportKinds = Set("import_declaration"),
        Declarations = Decl(
            ("class_declaration", SymbolKind.Class),
            ("interface_declaration", SymbolKind.Interface),
            ("enum_declaration", SymbolKind.Enum),
            ("record_declaration", SymbolKind.Record),
            ("annotation_type_declaration", SymbolKind.Interface),
            ("method_declaration", SymbolKind.Method),
            ("constructor_declaration", SymbolKind.Constructor)),
        CallKinds = Set("method_invocation"),
        InstantiationKinds = Set("object_creation_expression"),
        FieldKinds = Set("field_declaration"),
        MultiDeclaratorFieldKinds = Set("field_declaration"),
        DeclaratorKind = "variable_declarator",
        HeritageKinds = Set("superclass", "super_interfaces", "extends_interfaces"),
        AnnotationHostKinds = Set("modifiers"),
        CaptureHostDecoratorArgs = true,
    };

    /// <summary>
    /// The four call kinds cover plain calls and calls made with -&gt;, :: and ?-&gt;. Properties
    /// are written with $, so their names come from variable_name nodes.
    /// class_constant_access_expression covers forms such as Foo::class.
    /// </summary>
    public static readonly TreeSitterLanguageProfile Php = new()
    {
        DisplayName = "PHP",
        TreeSitterName = "php",
        Extensions = new[] { ".php" },
        PrefixKinds = Set("namespace_definition"),
        Declarations = Decl(
            ("class_declaration", SymbolKind.Class),
            ("interface_declaration", SymbolKind.Interface),
            ("trait_declaration", SymbolKind.Trait),
            ("enum_declaration", SymbolKind.Enum),
            ("function_definition", SymbolKind.Function),
            ("method_declaration", SymbolKind.Method)),
        CallKinds = Set(
            "function_call_expression", "member_call_expression",
            "scoped_call_expression", "nullsafe_member_call_expression"),
        InstantiationKinds = Set("object_creation_expression"),
        FieldKinds = Set("property_declaration"),
        VariableNameKinds = Set("variable_name"),
        HeritageKinds = Set("base_clause", "class_interface_clause"),
        AnnotationHostKinds = Set("attribute_list"),
        CaptureHostDecoratorArgs = true,
        ImportKinds = Set("namespace_use_declaration"),
        ClassLiteralKinds = Set("class_constant_access_expression"),
        FqcnStringArguments = true,
    };

    /// <summary>
    /// The .c and .h extensions route here, so C sources are parsed with the C++ grammar.
    /// union_specifier maps to Struct. The profile has no field, import or heritage kinds.
    /// </summary>
    public static readonly TreeSitterLanguageProfile Cpp = new()
    {
        DisplayName = "C++",
        TreeSitterName = "cpp",
        Extensions = new[] { ".cpp", ".cc", ".cxx", ".c", ".h", ".hpp", ".hh", ".hxx" },
        Declarations = Decl(
            ("namespace_definition", SymbolKind.Namespace),
            ("class_specifier", SymbolKind.Class),
            ("struct_specifier", SymbolKind.Struct),
            ("union_specifier", SymbolKind.Struct),
            ("enum_specifier", SymbolKind.Enum),
            ("function_definition", SymbolKind.Function)),
        CallKinds = Set("call_expression"),
    };

    /// <summary>
    /// impl_item appears three times: it is a silent kind, its name comes from its type field, and
    /// it is declared as a Class. Attributes are sibling nodes placed before the item, hence
    /// SiblingDecoratorKinds. macro_invocation counts as a call, so println!(...) is handled like a
    /// function call.
    /// </summary>
    public static readonly TreeSitterLanguageProfile Rust = new()
    {
        DisplayName = "Rust",
        TreeSitterName = "rust",
        Extensions = new[] { ".rs" },
        SilentKinds = Set("impl_item"),
        NameFields = new Dictionary<string, string> { ["impl_item"] = "type" },
        Declarations = Decl(
            ("mod_item", SymbolKind.Module),
            ("struct_item", SymbolKind.Struct),
            ("enum_item", SymbolKind.Enum),
            ("union_item", SymbolKind.Struct),
            ("trait_item", SymbolKind.Trait),
            ("impl_item", SymbolKind.Class),
            ("function_item", SymbolKind.Function),
            ("function_signature_item", SymbolKind.Function),
            ("type_item", SymbolKind.TypeAlias)),
        CallKinds = Set("call_expression", "macro_invocation"),
        SiblingDecoratorKinds = Set("attribute_item"),
        CaptureHostDecoratorArgs = true,
        FieldKinds = Set("field_declaration"),
    };

    /// <summary>
    /// Every type_spec maps to Struct, whatever type it defines, so an interface declared with type
    /// X interface {} also gets Struct.
    /// </summary>
    public static readonly TreeSitterLanguageProfile Go = new()
    {
        DisplayName = "Go",
        TreeSitterName = "go",
        Extensions = new[] { ".go" },
        Declarations = Decl(
            ("function_declaration", SymbolKind.Function),
            ("method_declaration", SymbolKind.Method),
            ("type_spec", SymbolKind.Struct)),
        CallKinds = Set("call_expression"),
        FieldKinds = Set("field_declaration"),
    };

    /// <summary>
    /// Only declarations, calls and superclass heritage are configured. The profile has no field,
    /// import or decorator kinds.
    /// </summary>
    public static readonly TreeSitterLanguageProfile Ruby = new()
    {
        DisplayName = "Ruby",
        TreeSitterName = "ruby",
        Extensions = new[] { ".rb" },
        Declarations = Decl(
            ("class", SymbolKind.Class),
            ("module", SymbolKind.Module),
            ("method", SymbolKind.Method),
            ("singleton_method", SymbolKind.Method)),
        CallKinds = Set("call"),
        HeritageKinds = Set("superclass"),
    };

    /// <summary>
    /// object_definition maps to Class alongside class_definition. class_parameter is a field kind,
    /// so constructor parameters count as fields. Block and indented_block nodes are listed as
    /// block arguments, the form used by calls such as foo { ... }.
    /// </summary>
    public static readonly TreeSitterLanguageProfile Scala = new()
    {
        DisplayName = "Scala",
        TreeSitterName = "scala",
        Extensions = new[] { ".scala", ".sc" },
        PrefixKinds = Set("package_clause"),
        ImportKinds = Set("import_declaration"),
        Declarations = Decl(
            ("class_definition", SymbolKind.Class),
            ("object_definition", SymbolKind.Class),
            ("trait_definition", SymbolKind.Trait),
            ("enum_definition", SymbolKind.Enum),
            ("type_definition", SymbolKind.TypeAlias),
            ("function_definition", SymbolKind.Function),
            ("function_declaration", SymbolKind.Function)),
        CallKinds = Set("call_expression"),
        CaptureCallTypeArguments = true,
        ArgumentCompositionKinds = Set("infix_expression"),
        BlockArgumentKinds = Set("block", "indented_block"),
        InstantiationKinds = Set("instance_expression"),
        FieldKinds = Set("val_definition", "var_definition", "class_parameter"),
        HeritageKinds = Set("extends_clause"),
    };

    /// <summary>
    /// object_declaration maps to Class. Only secondary_constructor is a constructor kind.
    /// class_parameter sits beside property_declaration as a field kind. This is the only profile
    /// that sets CaptureCallableAnnotations.
    /// </summary>
    public static readonly TreeSitterLanguageProfile Kotlin = new()
    {
        DisplayName = "Kotlin",
        TreeSitterName = "kotlin",
        Extensions = new[] { ".kt", ".kts" },
        PrefixKinds = Set("package_header"),
        ImportKinds = Set("import_header"),
        Declarations = Decl(
            ("class_declaration", SymbolKind.Class),
            ("object_declaration", SymbolKind.Class),
            ("function_declaration", SymbolKind.Function),
            ("secondary_constructor", SymbolKind.Constructor),
            ("type_alias", SymbolKind.TypeAlias)),
        CallKinds = Set("call_expression"),
        CallArgumentKinds = Set("value_arguments"),
        FieldKinds = Set("property_declaration", "class_parameter"),
        VariableNameKinds = Set("variable_declaration"),
        HeritageKinds = Set("delegation_specifier"),
        AnnotationHostKinds = Set("modifiers"),
        CaptureHostDecoratorArgs = true,
        CaptureCallableAnnotations = true,
    };

    /// <summary>
    /// This profile has no CallKinds, leaving calls to CallSelectorKind and the argument_part and
    /// arguments kinds. Declarations are keyed on signature nodes, and extension_declaration maps
    /// to Class. No import kinds are set.
    /// </summary>
    public static readonly TreeSitterLanguageProfile Dart = new()
    {
        DisplayName = "Dart",
        TreeSitterName = "dart",
        Extensions = new[] { ".dart" },
        Declarations = Decl(
            ("class_definition", SymbolKind.Class),
            ("mixin_declaration", SymbolKind.Trait),
            ("extension_declaration", SymbolKind.Class),
            ("enum_declaration", SymbolKind.Enum),
            ("type_alias", SymbolKind.TypeAlias),
            ("method_signature", SymbolKind.Method),
            ("constructor_signature", SymbolKind.Constructor),
            ("function_signature", SymbolKind.Function)),
        CallSelectorKind = "selector",
        CallArgumentKinds = Set("argument_part", "arguments"),
        FieldKinds = Set("declaration"),
        VariableNameKinds = Set("initialized_identifier"),
        HeritageKinds = Set("superclass", "interfaces", "mixins"),
        AnnotationHostKinds = Set("annotation"),
    };

    /// <summary>All 13 bundled language profiles.</summary>
    public static IReadOnlyList<TreeSitterLanguageProfile> All { get; } = new[]
    {
        Python, JavaScript, TypeScript, Tsx, Java, Php, Cpp, Rust, Go,
        Ruby, Scala, Kotlin, Dart,
    };

    /// <summary>
    /// ToDictionary uses the default string equality, which is ordinal and case-sensitive. A
    /// duplicate kind throws ArgumentException, which here surfaces as a
    /// TypeInitializationException on first use of the class.
    /// </summary>
    private static Dictionary<string, SymbolKind> Decl(params (string Kind, SymbolKind Symbol)[] pairs) =>
        pairs.ToDictionary(p => p.Kind, p => p.Symbol);

    /// <summary>
    /// Uses the default, case-sensitive comparer. Duplicate values collapse silently instead of
    /// throwing.
    /// </summary>
    private static HashSet<string> Set(params string[] values) => new(values);

    /// <summary>
    /// The explicit ordinal comparer matches the default string equality used by Decl. As there, a
    /// duplicate kind throws during type initialization.
    /// </summary>
    private static Dictionary<string, string> Map(params (string Kind, string Field)[] pairs) =>
        pairs.ToDictionary(p => p.Kind, p => p.Field, StringComparer.Ordinal);
}
