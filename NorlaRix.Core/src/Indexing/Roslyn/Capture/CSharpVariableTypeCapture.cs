using Microsoft.CodeAnalysis.CSharp.Syntax;
using NorlaRix.Core.Indexing.Roslyn.Syntax;

namespace NorlaRix.Core.Indexing.Roslyn.Capture;

/// <summary>
/// The declared type of each name a method body can refer to — its fields, its parameters, its locals.
///
/// This is what makes a call's <em>receiver</em> answerable. A call is matched on its name, and a name
/// repeats: <c>repository.GetProjectAsync()</c> would otherwise be left listing every <c>GetProjectAsync</c>
/// in the solution, because the call is not told whose object it is on. Knowing that
/// <c>repository : IProjectRepository</c> is what narrows it to the one declaration of
/// <c>GetProjectAsync</c> the receiver can actually reach.
///
/// It has no scoping of its own: the traversal opens and closes each scope with <see cref="Push"/> and
/// <see cref="Pop"/>, and a name is looked up from the innermost scope outwards.
/// </summary>
internal sealed class CSharpVariableTypeCapture
{
    /// <summary>
    /// Innermost scope is last. A null type stays possible in the map's type but Add never stores
    /// one.
    /// </summary>
    private readonly List<Dictionary<string, string?>> _scopes = [];

    public void Push(Dictionary<string, string?> scope) => _scopes.Add(scope);

    /// <summary>
    /// Push and Pop must pair; a Pop with no scope throws, since RemoveAt(-1) is out of range.
    /// </summary>
    public void Pop() => _scopes.RemoveAt(_scopes.Count - 1);

    /// <summary>The type the nearest enclosing scope declares <paramref name="name"/> to have.</summary>
    public string? TypeOf(string name)
    {
        for (var i = _scopes.Count - 1; i >= 0; i--)
        {
            // A name present in an inner scope shadows an outer one even when its type is null, so
            // the search stops there rather than continuing outwards.
            if (_scopes[i].TryGetValue(name, out var t))
            {
                return t;
            }
        }

        return null;
    }

    /// <summary>
    /// The declared type of every member a type declaration keeps as state — a primary constructor's
    /// parameters, its fields and its properties.
    /// </summary>
    public static Dictionary<string, string?> FieldScope(TypeDeclarationSyntax node)
    {
        // Ordinal comparison: C# names are case-sensitive, so count and Count stay distinct.
        var scope = new Dictionary<string, string?>(StringComparer.Ordinal);

        if (node.ParameterList is { } parameters)
        {
            foreach (var param in parameters.Parameters)
            {
                Add(scope, param.Identifier.Text, CSharpTypeNames.HeadTypeName(param.Type));
            }
        }

        foreach (var member in node.Members)
        {
            string? type;
            switch (member)
            {
                case FieldDeclarationSyntax field:
                    // The head type name is what is stored, so a generic such as List<Item>
                    // narrows by its leading name.
                    type = CSharpTypeNames.HeadTypeName(field.Declaration.Type);
                    foreach (var variable in field.Declaration.Variables)
                    {
                        Add(scope, variable.Identifier.Text, type);
                    }
                    break;

                // Methods, events and nested types are not state and are left out of the scope.
                case PropertyDeclarationSyntax prop:
                    Add(scope, prop.Identifier.Text, CSharpTypeNames.HeadTypeName(prop.Type));
                    break;
            }
        }

        return scope;
    }

    /// <summary>
    /// The declared type of every parameter, every local a <em>declaration</em> names, and every local a
    /// constructor call initialises. Declarations only — a local assigned from a method call would need
    /// the callee's return type, which is outside what a syntax walk can see, so it is simply absent (the
    /// call then falls back to matching by name).
    /// </summary>
    public static Dictionary<string, string?> LocalScope(BaseMethodDeclarationSyntax node)
    {
        var scope = new Dictionary<string, string?>(StringComparer.Ordinal);

        // Parameters are added first, so a local with the same name, being added later, overwrites
        // it in the map.
        foreach (var param in node.ParameterList.Parameters)
        {
            Add(scope, param.Identifier.Text, CSharpTypeNames.HeadTypeName(param.Type));
        }

        // An expression-bodied member has no block body, so only its parameters are known.
        if (node.Body is not { } body)
        {
            return scope;
        }

        // DescendantNodes also reaches nested blocks and lambdas, so every local is flattened into
        // one method-wide scope; a later declaration of the same name overwrites an earlier one.
        foreach (var decl in body.DescendantNodes().OfType<VariableDeclarationSyntax>())
        {
            // `var` is resolved from the initializer below, the same as a new with no written type.
            var byDecl = decl.Type.IsVar ? null : CSharpTypeNames.HeadTypeName(decl.Type);

            foreach (var variable in decl.Variables)
            {
                // The written type wins; only var or an untyped declaration falls back to new
                // T(...). Example: var r = new Repo() gives Repo, var r = Make() gives nothing.
                var type = byDecl
                    ?? ((variable.Initializer?.Value as ObjectCreationExpressionSyntax)
                        is { } create ? CSharpTypeNames.HeadTypeName(create.Type) : null);

                Add(scope, variable.Identifier.Text, type);
            }
        }

        return scope;
    }

    private static void Add(Dictionary<string, string?> map, string name, string? type)
    {
        // A primitive narrows nothing: `this._count` never refines a call.
        if (!string.IsNullOrEmpty(type) && !CSharpTypeNames.Primitives.Contains(type))
        {
            // A later Add of the same name replaces the earlier type, with no warning.
            map[name] = type;
        }
    }
}
