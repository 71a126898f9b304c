/*
 * Helpers that pull type names out of C# type syntax. HeadTypeName and SimpleTypeName reduce a
 * type to one identifier, UsedTypeNames gathers every named type inside one or more types except
 * those in Primitives, and BaseTypeNames returns the base-list entries as written.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace NorlaRix.Core.Indexing.Roslyn.Syntax;

internal static class CSharpTypeNames
{
    /// <summary>
    /// Also lists Task and ValueTask, so those names are skipped by UsedTypeNames like the
    /// keywords.
    /// </summary>
    public static readonly HashSet<string> Primitives =
        new(StringComparer.Ordinal)
        {
            "void", "var", "object", "dynamic", "string", "bool", "char",
            "int", "uint", "long", "ulong", "short", "ushort", "byte", "sbyte",
            "double", "float", "decimal", "nint", "nuint", "Task", "ValueTask"
        };

    /// <summary>
    /// Unwraps qualifiers, nullables and arrays, e.g. `List&lt;Order&gt;?` gives "List", `Ns.Foo[]`
    /// gives "Foo" and `int` gives null; other shapes such as tuples take the last simple name in
    /// the tree.
    /// </summary>
    public static string? HeadTypeName(TypeSyntax? t) =>
        t switch
        {
            null => null,
            PredefinedTypeSyntax => null,
            IdentifierNameSyntax id => id.Identifier.Text,
            GenericNameSyntax g => g.Identifier.Text,
            QualifiedNameSyntax q => HeadTypeName(q.Right),
            NullableTypeSyntax n => HeadTypeName(n.ElementType),
            ArrayTypeSyntax a => HeadTypeName(a.ElementType),
            _ => t.DescendantNodesAndSelf().OfType<SimpleNameSyntax>().LastOrDefault()?.Identifier.Text
        };

    /// <summary>
    /// Unlike HeadTypeName, nullable, array and keyword types give null here.
    /// </summary>
    public static string? SimpleTypeName(TypeSyntax type) => type switch
    {
        IdentifierNameSyntax id => id.Identifier.Text,
        GenericNameSyntax g => g.Identifier.Text,
        QualifiedNameSyntax q => q.Right.Identifier.Text,
        _ => null
    };

    public static List<string> UsedTypeNames(params TypeSyntax?[] types)
    {
        List<string> names = [];
        foreach (TypeSyntax? syntax in types)
        {
            if (syntax is null)
            {
                continue;
            }

            // Reaches nested generic arguments: `Dictionary<string, List<Order>>` yields
            // Dictionary, List, Order, deduplicated in first-seen order.
            foreach (SimpleNameSyntax name in syntax.DescendantNodesAndSelf().OfType<SimpleNameSyntax>())
            {
                string text = name.Identifier.Text;
                if (!Primitives.Contains(text) && !names.Contains(text))
                {
                    names.Add(text);
                }
            }
        }

        return names;
    }

    /// <summary>
    /// Keeps generic arguments and qualifiers, e.g. "IRepository&lt;Order&gt;", and gives an empty
    /// list when there is no base list.
    /// </summary>
    public static List<string> BaseTypeNames(TypeDeclarationSyntax node) =>
        node.BaseList?.Types.Select(t => t.Type.ToString()).ToList() ?? [];
}
