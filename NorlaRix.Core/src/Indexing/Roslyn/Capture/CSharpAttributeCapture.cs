/*
 * Reads C# attribute lists, either as bare names or as DecoratorShape records that keep each
 * argument's label and the string and typeof values found in it. Read walks every attribute and
 * argument in source order and hands each argument expression to ReadValue. ReadValue sorts the
 * values into two lists and recurses into array initializers. Names makes the same walk but keeps
 * only the name, passed through DottedTail.
 */
using NorlaRix.Core.Indexing.Shared;
using NorlaRix.Core.Models;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace NorlaRix.Core.Indexing.Roslyn.Capture;

internal static class CSharpAttributeCapture
{
    /// <summary>
    /// Shared empty result, so a declaration with no attributes allocates no list.
    /// </summary>
    private static readonly IReadOnlyList<DecoratorShape> None = Array.Empty<DecoratorShape>();

    public static List<string> Names(SyntaxList<AttributeListSyntax> lists)
    {
        List<string> names = [];
        foreach (AttributeListSyntax list in lists)
        {
            foreach (AttributeSyntax attribute in list.Attributes)
            {
                names.Add(attribute.Name.ToString().DottedTail());
            }
        }

        return names;
    }

    public static IReadOnlyList<DecoratorShape> Read(SyntaxList<AttributeListSyntax> lists)
    {
        // Stays null until the first attribute is seen, which lets an empty input return None.
        List<DecoratorShape>? shapes = null;
        foreach (AttributeListSyntax list in lists)
        {
            foreach (AttributeSyntax attribute in list.Attributes)
            {
                List<DecoratorArg> args = [];
                AttributeArgumentListSyntax? argList = attribute.ArgumentList;
                if (argList is not null)
                {
                    foreach (AttributeArgumentSyntax arg in argList.Arguments)
                    {
                        // The label comes from a named property (`Name = x`) or a named parameter
                        // (`name: x`), and is null for positional arguments.
                        string? label = arg.NameEquals?.Name.Identifier.Text ?? arg.NameColon?.Name.Identifier.Text;
                        List<string> strings = [];
                        List<string> classes = [];
                        // An argument whose expression matches no case is still recorded, just
                        // with both lists empty.
                        ReadValue(arg.Expression, strings, classes);
                        args.Add(new DecoratorArg(label, strings, classes));
                    }
                }

                // Flattens the strings of all arguments, so `[Route("a", Name = "b")]` gives
                // values ["a", "b"].
                List<string> values = args.SelectMany(a => a.Strings).ToList();
                (shapes ??= []).Add(new DecoratorShape(attribute.Name.ToString().DottedTail(), values)
                {
                    Arguments = args
                });
            }
        }

        return shapes ?? None;
    }

    private static void ReadValue(ExpressionSyntax expr, List<string> strings, List<string> classes)
    {
        // Number literals, interpolated strings and invocations such as nameof fall through and
        // add nothing.
        switch (expr)
        {
            case LiteralExpressionSyntax literal when literal.IsKind(SyntaxKind.StringLiteralExpression):
                strings.Add(literal.Token.ValueText);
                break;
            case TypeOfExpressionSyntax type:
                classes.Add(type.Type.ToString().DottedTail());
                break;
            // A member access like `Mode.Fast` keeps only the last name, "Fast".
            case MemberAccessExpressionSyntax memberAccess:
                strings.Add(memberAccess.Name.Identifier.Text);
                break;
            // A bare identifier, such as a constant, is stored as its name, not its value.
            case IdentifierNameSyntax identifier:
                strings.Add(identifier.Identifier.Text);
                break;
            // `new[] { "a", typeof(B) }` feeds each element back through ReadValue, so nested
            // arrays are flattened too.
            case ImplicitArrayCreationExpressionSyntax array:
                foreach (ExpressionSyntax element in array.Initializer.Expressions)
                {
                    ReadValue(element, strings, classes);
                }

                break;
            // A sized array without an initializer, such as `new string[3]`, adds nothing.
            case ArrayCreationExpressionSyntax { Initializer: not null } typedArray:
                foreach (ExpressionSyntax element in typedArray.Initializer!.Expressions)
                {
                    ReadValue(element, strings, classes);
                }

                break;
        }
    }
}
