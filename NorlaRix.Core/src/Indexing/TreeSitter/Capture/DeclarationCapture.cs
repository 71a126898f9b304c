using NorlaRix.Core.Indexing.TreeSitter.Nodes;
using TreeSitter;

namespace NorlaRix.Core.Indexing.TreeSitter.Capture;

/// <summary>
/// Declaration reads along the visit: a declaration's name from its kind's name field, the
/// member-assignment prototype owner, and the function-valued predicate.
/// </summary>
internal sealed class DeclarationCapture
{
    private readonly TreeSitterLanguageProfile _profile;

    public DeclarationCapture(TreeSitterLanguageProfile profile)
    {
        _profile = profile;
    }

    public string? ResolveName(Node node)
    {
        // `X.prototype.method = ...` / `this.method = ...` declares a method named by the
        // assigned property; any other assignment has no name.
        if (node.Type == "assignment_expression" && _profile.FunctionValuedKinds.Contains(node.Type))
            return PrototypeTarget(node)?.Name.Text;
        if (_profile.NameFields.TryGetValue(node.Type, out var field)
            && node.GetChildForField(field) is { } fieldNode)
            return fieldNode.Text;
        if (node.GetChildForField("name") is { } nameNode)
            return nameNode.Text;
        // C-style declarations hold the name inside a nested declarator chain rather than in a
        // name field.
        if (node.GetChildForField("declarator") is { } decl)
            return DigDeclarator(decl);
        return NodeQuery.First(node);
    }

    /// <summary>
    /// Falls back to the first named child's text when no `name` field exists, and gives null when
    /// there are no named children.
    /// </summary>
    public static string? ResolvePrefixName(Node node)
        => node.GetChildForField("name")?.Text ?? node.NamedChildren.ElementAtOrDefault(0)?.Text;

    /// <summary>`int foo(int x)` -> `foo` (digs through pointer/reference declarators).</summary>
    private static string? DigDeclarator(Node node)
    {
        var type = node.Type;
        if (type is "identifier" or "field_identifier" or "type_identifier" or "qualified_identifier"
            or "destructor_name" or "operator_name")
            return node.Text;
        if (node.GetChildForField("declarator") is { } inner)
            return DigDeclarator(inner);
        return NodeQuery.First(node);
    }

    public bool IsFunctionValued(Node node)
    {
        // Covers both declarators with `value` and assignments with `right`.
        var value = node.GetChildForField("value") ?? node.GetChildForField("right");
        return value is not null && _profile.FunctionValueKinds.Contains(value.Type);
    }

    /// <summary>The prototype owner text of a member assignment, else null.</summary>
    public string? MemberAssignmentOwner(Node node)
    {
        if (node.Type != "assignment_expression"
            || !_profile.FunctionValuedKinds.Contains(node.Type))
            return null;
        return PrototypeTarget(node)?.Owner?.Text;
    }

    /// <summary>A member assignment's method name node and prototype-owner node:
    /// `X.prototype.method` or `this.method`. The owner is null for `this` — the container is
    /// the enclosing class.</summary>
    private static (Node Name, Node? Owner)? PrototypeTarget(Node assignment)
    {
        if (assignment.GetChildForField("left") is not { } left || left.Type != "member_expression")
            return null;
        if (left.GetChildForField("property") is not { Type: "property_identifier" } name
            || left.GetChildForField("object") is not { } obj)
            return null;
        if (obj.Type == "this")
            return (name, null);
        // Only a direct `Ident.prototype.method` matches; a deeper owner such as `a.B.prototype.m`
        // gives null.
        if (obj.Type == "member_expression"
            && obj.GetChildForField("property")?.Text == "prototype"
            && obj.GetChildForField("object") is { Type: "identifier" } type)
            return (name, type);
        return null;
    }
}
