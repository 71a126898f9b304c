using Microsoft.CodeAnalysis.CSharp.Syntax;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Indexing.Roslyn.Capture;

/// <summary>
/// The structural half of the C# walk: the shape of each type declaration — its base types, its
/// attributes and its fields — and the attributes a method carries.
/// </summary>
internal static class CSharpTypeShapeCapture
{
    /// <summary>
    /// A class or record or interface or struct declaration, with its base types, the constructor
    /// parameters that serve as its fields, and any property declarations - each carrying its type name.
    /// </summary>
    public static void CaptureType(CSharpIndexContext ctx, TypeDeclarationSyntax node, string name, NorlaRix.Core.Models.SymbolKind kind)
    {
        // Only the start line is kept; the type shape records where the declaration begins.
        var (start, _) = ctx.LinesOf(node);

        var fields = new List<FieldShape>();

        // Primary constructor parameters of a record or class act as its state, so they are
        // recorded as fields ahead of the body members.
        if (node.ParameterList is { } parameterList)
        {
            foreach (var param in parameterList.Parameters)
            {
                // A parameter with no written type names nothing and is skipped.
                if (param.Type is not null)
                {
                    fields.Add(new FieldShape
                    {
                        Name = param.Identifier.Text,
                        RawType = param.Type.ToString(),
                        Annotations = CSharpAttributeCapture.Names(param.AttributeLists),
                        Line = ctx.LineOf(param),
                    });
                }
            }
        }

        foreach (var member in node.Members)
        {
            switch (member)
            {
                // Parameters carry no Decorators, only Annotations; properties and fields carry
                // both.
                case PropertyDeclarationSyntax prop:
                    fields.Add(new FieldShape
                    {
                        Name = prop.Identifier.Text,
                        RawType = prop.Type.ToString(),
                        Annotations = CSharpAttributeCapture.Names(prop.AttributeLists),
                        Decorators = CSharpAttributeCapture.Read(prop.AttributeLists),
                        Line = ctx.LineOf(prop),
                    });
                    break;

                // One field declaration can name several variables (int a, b;), so attributes and
                // the type text are read once and shared by each entry.
                case FieldDeclarationSyntax field:
                {
                    var annotations = CSharpAttributeCapture.Names(field.AttributeLists);
                    var decorators = CSharpAttributeCapture.Read(field.AttributeLists);
                    var typeText = field.Declaration.Type.ToString();
                    foreach (var variable in field.Declaration.Variables)
                    {
                        // Each variable gets its own line, so a declarator split over lines still
                        // points at its own name.
                        fields.Add(new FieldShape
                        {
                            Name = variable.Identifier.Text,
                            RawType = typeText,
                            Annotations = annotations,
                            Decorators = decorators,
                            Line = ctx.LineOf(variable),
                        });
                    }
                    break;
                }
            }
        }

        // Fields keep declaration order: constructor parameters first, then members as written. A
        // duplicate name is not merged.
        ctx.AddType(new TypeShape
        {
            Name = name,
            FullName = ctx.FullNameOf(name),
            FilePath = ctx.FilePath,
            Kind = kind,
            Line = start,
            BaseTypes = Syntax.CSharpTypeNames.BaseTypeNames(node),
            Annotations = CSharpAttributeCapture.Names(node.AttributeLists),
            Decorators = CSharpAttributeCapture.Read(node.AttributeLists),   // usage-decorators: raw attribute data only
            Fields = fields,
        });
    }

    /// <summary>
    /// A method declaration that carries attributes. The method is <i>not</i> a type, but its attributes
    /// are still recorded as raw data (<c>Route("items")</c>, <c>HttpGet</c>) so the usage-decorator
    /// extractor can read the route path and verb. A method with no attributes is skipped.
    /// </summary>
    public static void CaptureCallable(CSharpIndexContext ctx, MethodDeclarationSyntax node)
    {
        var decorators = CSharpAttributeCapture.Read(node.AttributeLists);
        // Only methods with attributes are recorded, so the type list is not filled with every
        // plain method.
        if (decorators.Count == 0)
        {
            return;
        }

        // A method is stored as a TypeShape of kind Method with no fields or base types, solely to
        // carry its decorators.
        ctx.AddType(new TypeShape
        {
            Name = node.Identifier.Text,
            FullName = ctx.FullNameOf(node.Identifier.Text),
            FilePath = ctx.FilePath,
            Kind = NorlaRix.Core.Models.SymbolKind.Method,
            Line = ctx.LineOf(node),
            Decorators = decorators,
        });
    }
}
