using NorlaRix.Core.Indexing.Shared;
using NorlaRix.Core.Indexing.TreeSitter.Nodes;
using NorlaRix.Core.Models;
using TreeSitter;

namespace NorlaRix.Core.Indexing.TreeSitter.Capture;

/// Builds structural type shapes from syntax: base types, annotations,
/// used types, and field IR extracted from type and callable nodes.
internal sealed class TypeShapeCapture
{
    private readonly TreeSitterLanguageProfile _profile;
    private readonly FieldCapture _fields;

    public TypeShapeCapture(TreeSitterLanguageProfile profile, FieldCapture fields)
    {
        _profile = profile;
        _fields = fields;
    }

    public List<string> CollectBaseTypes(Node typeNode)
    {
        var bases = new List<string>();
        foreach (var child in typeNode.NamedChildren)
        {
            // Only heritage-clause children contribute base types; type-argument lists within them
            // are skipped by VisitTypeName.
            if (_profile.HeritageKinds.Contains(child.Type))
                CollectTypeNames(child, bases);
        }
        return bases;
    }

    // Generic type arguments inside a heritage clause (`extends Base<Model>`) are used types too.
    private void CollectBaseTypeArguments(Node typeNode, List<string> into)
    {
        foreach (var child in typeNode.NamedChildren)
        {
            if (!_profile.HeritageKinds.Contains(child.Type)) continue;
            // Type arguments here are collected as used types, complementing CollectBaseTypes,
            // which ignores them.
            foreach (var probe in child.Descendants(false))
                if (_profile.TypeArgumentKinds.Contains(probe.Type)) CollectTypeIdentifiers(probe, into);
        }
    }

    public List<string> CollectAnnotations(Node typeNode)
    {
        var annotations = new List<string>();
        foreach (var child in typeNode.NamedChildren)
        {
            if (_profile.AnnotationHostKinds.Contains(child.Type))
                CollectAnnotationNames(child, annotations);
        }

        return annotations;
    }

    /// Every type name a symbol's signature or members mention: parameter and return
    /// types for callables, member types and heritage type arguments for types.
    public List<string>? CollectUsedTypes(Node node, SymbolKind kind)
    {
        var into = new List<string>();
        if (kind is SymbolKind.Method or SymbolKind.Constructor or SymbolKind.Function)
        {
            var parameters = node.GetChildForField("parameters");
            if (parameters is not null) CollectTypeIdentifiers(parameters, into);
            var returnType = node.GetChildForField("type");
            if (returnType is not null) CollectTypeIdentifiers(returnType, into);
        }
        else if (SymbolKindRules.CapturesTypeShape(kind))
        {
            // FieldCapture already walks every member's type; its `RawType` is the written type text.
            var fields = new List<FieldShape>();
            _fields.ScanFields(node, fields, isRoot: true);
            foreach (var field in fields)
                if (field.RawType is { } rawType && !into.Contains(rawType)) into.Add(rawType);
            CollectBaseTypeArguments(node, into);
        }
        // Returns null rather than an empty list when nothing was found.
        return into.Count > 0 ? into : null;
    }

    private static void CollectTypeIdentifiers(Node node, List<string> into)
    {
        foreach (var n in node.Descendants(includeSelf: true))
        {
            if (n.Type is "type_identifier" or "scoped_type_identifier" or "qualified_name")
            {
                var name = n.Text.Trim();
                if (name.Length > 0 && !into.Contains(name)) into.Add(name);
            }
        }
    }

    public void CaptureType(FileIndexContext ctx, Node typeNode, string name, string? fullName, SymbolKind kind, IReadOnlyList<DecoratorShape> decorators)
    {
        var fields = new List<FieldShape>();
        var baseTypes = CollectBaseTypes(typeNode);
        var annotations = CollectAnnotations(typeNode);
        // The type node is the root, so the scan descends into its own body.
        _fields.ScanFields(typeNode, fields, isRoot: true);
        ctx.AddType(new TypeShape
        {
            Name = name,
            FullName = fullName,
            FilePath = ctx.FilePath,
            Kind = kind,
            Line = typeNode.StartPosition.Row + 1,
            BaseTypes = baseTypes,
            Annotations = annotations,
            Decorators = decorators,
            Fields = fields,
        });
    }

    /// Records a callable's identity, line, and decorators as a shape with no
    /// base types or fields.
    public static void CaptureCallable(FileIndexContext ctx, string name, string? fullName, SymbolKind kind, Node node, IReadOnlyList<DecoratorShape> decorators)
    {
        ctx.AddType(new TypeShape
        {
            Name = name,
            FullName = fullName,
            FilePath = ctx.FilePath,
            Kind = kind,
            Line = node.StartPosition.Row + 1,
            Decorators = decorators,
        });
    }

    private void CollectTypeNames(Node node, List<string> into)
    {
        foreach (var child in node.NamedChildren)
            VisitTypeName(child, into);
    }

    // A named or qualified type is taken whole as one terminal name; a parameterized type
    // contributes only its base type, and type-argument lists are skipped.
    private void VisitTypeName(Node n, List<string> into)
    {
        // Type-argument lists are dropped, so `Base<Model>` contributes only "Base".
        if (_profile.TypeArgumentKinds.Contains(n.Type)) return;
        if (_profile.ParameterizedTypeKinds.TryGetValue(n.Type, out var baseField))
        {
            var baseNode = n.GetChildForField(baseField);
            // A parameterized type whose base field is missing contributes nothing.
            if (baseNode is not null) VisitTypeName(baseNode, into);
            return;
        }
        switch (n.Type)
        {
            case "type_identifier":
            case "scoped_type_identifier":
            case "qualified_name":
            case "name":
            case "scoped_identifier":
            case "constant":
            case "scope_resolution":
            case "identifier":
                var typeName = n.Text.Trim();
                if (typeName.Length > 0 && !into.Contains(typeName)) into.Add(typeName);
                break;
            default:
                foreach (var child in n.NamedChildren)
                    VisitTypeName(child, into);
                break;
        }
    }

    private static void CollectAnnotationNames(Node host, List<string> into)
    {
        // Each annotation, attribute, or decorator contributes its first identifier as its name.
        foreach (var n in host.Descendants(includeSelf: true))
        {
            if (n.Type is "marker_annotation" or "annotation" or "attribute" or "decorator")
            {
                // The first identifier below the node is taken, so for qualified annotations this
                // is the first segment.
                var name = NodeQuery.FindDescendant(n, NodeQuery.IdentifierKinds)?.Text.Trim();
                if (!string.IsNullOrEmpty(name) && !into.Contains(name)) into.Add(name);
            }
        }
    }

}

/// Best-effort declared variable types from syntax: typed field/property
/// declarations and callable parameter lists.
/// Scalars carry no member index and are skipped.
internal sealed class VariableTypeCapture
{
    private static readonly HashSet<string> ScalarTypes = new(StringComparer.Ordinal)
    {
        "int", "integer", "long", "short", "byte", "float", "double", "decimal", "number",
        "string", "String", "bool", "boolean", "char", "void", "var", "object", "mixed",
        "array", "Array", "any", "unknown", "never", "self", "static", "this", "callable",
    };

    private readonly TreeSitterLanguageProfile _profile;
    private readonly FieldCapture _fields;

    public VariableTypeCapture(TreeSitterLanguageProfile profile, FieldCapture fields)
    {
        _profile = profile;
        _fields = fields;
    }

    public void Collect(FileIndexContext ctx, Node root)
    {
        foreach (var node in root.Descendants(includeSelf: true))
        {
            var type = node.Type;
            // Typed property/field declarations: FieldCapture reads each member's declared type.
            if (_profile.FieldKinds.Contains(type))
            {
                var fields = new List<FieldShape>();
                // A single declaration may yield several fields, for example `int a, b`.
                _fields.Extract(node, fields);
                foreach (var field in fields)
                    Add(ctx, field.Name, field.RawType);
                continue;
            }

            // Callable parameters.
            if (_profile.Declarations.TryGetValue(type, out var kind) && kind is SymbolKind.Method or SymbolKind.Constructor or SymbolKind.Function)
                CollectParameters(ctx, node);
        }
    }

    private void CollectParameters(FileIndexContext ctx, Node callable)
    {
        var parameters = callable.GetChildForField("parameters");
        if (parameters is null) return;
        foreach (var parameter in parameters.NamedChildren)
            Add(ctx, ParameterName(parameter), FieldCapture.CleanType(parameter.GetChildForField("type")?.Text));
    }

    // Grammars with variable-name nodes (`$param`) spell the name inside the parameter;
    // otherwise the name or pattern field, or the parameter's first name, is used.
    private string? ParameterName(Node p)
    {
        if (_profile.VariableNameKinds.Count > 0)
        {
            var variable = NodeQuery.FindDescendant(p, _profile.VariableNameKinds);
            // "$" and "@" are stripped so parameter names match receiver names.
            if (variable is not null) return variable.Text.TrimStart('$', '@');
        }
        return (p.GetChildForField("name") ?? p.GetChildForField("pattern"))?.Text ?? NodeQuery.First(p);
    }

    private static void Add(FileIndexContext ctx, string? name, string? rawType)
    {
        if (string.IsNullOrEmpty(name) || rawType is null) return;
        // For example, "List<User>?" gives "List", and "App\User[]" gives "User".
        var type = QualifiedName.HeadSimpleName(rawType);
        // Scalar heads are checked after stripping, so "string[]" is also skipped.
        if (type.Length > 0 && !ScalarTypes.Contains(type)) ctx.VarTypes[name] = type;
    }
}
