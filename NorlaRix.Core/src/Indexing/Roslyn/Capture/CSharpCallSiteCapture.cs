/*
 * Records a CallFact for an invocation that passes at least one string literal. It also keeps any
 * typeof arguments, the receiver text, the enclosing owner from the context, the file path and the
 * line. Other argument kinds are ignored.
 */
using NorlaRix.Core.Indexing.Shared;
using NorlaRix.Core.Models;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace NorlaRix.Core.Indexing.Roslyn.Capture;

internal static class CSharpCallSiteCapture
{
    public static void Capture(CSharpIndexContext ctx, InvocationExpressionSyntax node, string method, int line)
    {
        // When the context already holds 600 or more call sites, nothing more is recorded.
        if (ctx.CallSites.Count >= 600)
        {
            return;
        }

        List<string> strings = [];
        List<string> classes = [];
        foreach (ArgumentSyntax argument in node.ArgumentList.Arguments)
        {
            switch (argument.Expression)
            {
                // Only literal strings and typeof read here; enum members, identifiers and arrays
                // are skipped.
                case LiteralExpressionSyntax literal when literal.IsKind(SyntaxKind.StringLiteralExpression):
                    strings.Add(literal.Token.ValueText);
                    break;
                case TypeOfExpressionSyntax type:
                    classes.Add(type.Type.ToString().DottedTail());
                    break;
            }
        }

        // A call with only typeof arguments, or no string literals at all, is dropped.
        if (strings.Count == 0)
        {
            return;
        }

        // The receiver is the text before the last dot, so `services.Add("x")` gives "services"; a
        // plain `Add("x")` gives an empty string.
        string receiver = node.Expression is MemberAccessExpressionSyntax ma ? ma.Expression.ToString() : string.Empty;
        ctx.AddCallSite(new CallFact
        {
            Method = method,
            Receiver = receiver,
            StringArgs = strings,
            ClassArgs = classes,
            EnclosingFullName = ctx.Owner(),
            FilePath = ctx.FilePath,
            Line = line
        });
    }
}
