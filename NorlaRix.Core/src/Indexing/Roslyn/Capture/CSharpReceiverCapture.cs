using Microsoft.CodeAnalysis.CSharp.Syntax;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Indexing.Roslyn.Capture;

/// <summary>
/// A call's <em>callee</em> narrowed by the object it is called on.
///
/// Calls are matched on name; this is what splits a name into the calls that can be explained from the
/// receiver. <c>repository.GetProjectAsync()</c> is asked <c>get project async <b>on repository</b></c>,
/// so the answer comes from the repository's own type instead of listing every method in the solution
/// that shares the name. A symbol with no receiver — the call sees only the name — offers the narrowing
/// nothing, and the behaviour is exactly what it was.
/// </summary>
internal static class CSharpReceiverCapture
{
    /// <summary>The simple name at the end of whatever names a member or function being called.</summary>
    public static string? CalleeName(ExpressionSyntax expr) =>
        expr switch
        {
            IdentifierNameSyntax id => id.Identifier.Text,
            GenericNameSyntax g => g.Identifier.Text,
            MemberAccessExpressionSyntax m => m.Name.Identifier.Text,
            MemberBindingExpressionSyntax b => b.Name.Identifier.Text,
            _ => null,
        };

    /// <summary>
    /// The call's receiver, and the type it is qualified by. <paramref name="vars"/> is the method's
    /// declared-type map — a field's own type, a parameter's, a local's.
    /// </summary>
    public static (ReceiverKind Kind, string? Type) Classify(ExpressionSyntax expr, CSharpVariableTypeCapture vars)
    {
        // A member binding (a?.Foo()) has its receiver on the enclosing conditional access, not
        // here, so it is treated like a bare call and left unnarrowed.
        var receiver = expr is MemberAccessExpressionSyntax m ? m.Expression
            : expr is MemberBindingExpressionSyntax ? null
            : null;

        if (receiver is null)
        {
            return (ReceiverKind.None, null);                      // foo(...) — no qualifier to narrow by
        }

        // Self calls carry no type here; they are resolved per call against the enclosing type
        // instead.
        if (receiver is ThisExpressionSyntax or BaseExpressionSyntax)
        {
            return (ReceiverKind.Self, null);                      // this.Foo() / base.Foo() — resolved per call
        }

        // A chained receiver would need the previous call's return type, which a syntax walk
        // cannot see.
        if (receiver is InvocationExpressionSyntax)
        {
            return (ReceiverKind.Chained, null);                   // foo().Bar() — an unnamed intermediary
        }

        // Receivers spelled with `this.` resolve exactly like a bare one: the field or property in scope.
        var name = receiver switch
        {
            IdentifierNameSyntax id => id.Identifier.Text,
            MemberAccessExpressionSyntax { Expression: ThisExpressionSyntax } access => access.Name.Identifier.Text,
            _ => null,
        };

        // A declared name wins over the capitalisation rule below, so a field named Repository
        // still resolves to its declared type.
        if (name is not null && vars.TypeOf(name) is { } typeName)
        {
            return (ReceiverKind.Instance, typeName);
        }

        // A capitalised name nothing declared is read as a type — a static member. Lowercase that falls
        // through is a variable we could not resolve; its call is left unnarrowed.
        if (receiver is IdentifierNameSyntax id0 && id0.Identifier.Text is [var c, ..] && char.IsUpper(c))
        {
            return (ReceiverKind.Static, id0.Identifier.Text);
        }

        // Instance with a null type means "some object, type unknown", which is distinct from
        // None.
        return (ReceiverKind.Instance, null);
    }
}
