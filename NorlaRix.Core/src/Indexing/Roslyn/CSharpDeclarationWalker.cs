/*
 * Walks one parsed C# syntax tree and turns its declarations and uses into index records held by a
 * CSharpIndexContext. Namespaces, types and enums are pushed as parent scopes while their children
 * are visited, so every nested symbol gets a dotted FullName and container. Methods, constructors,
 * properties and field initializers are pushed as member scopes, so calls, object creations and
 * method-group uses inside them are recorded as references owned by that member. A second stack of
 * variable-type scopes, filled per type and per method or constructor, lets call receivers be
 * classified. Callers run Visit on the root first and then read Result.
 */
using NorlaRix.Core.Indexing.Roslyn.Capture;
using NorlaRix.Core.Indexing.Roslyn.Syntax;
using NorlaRix.Core.Models;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using SymbolKind = NorlaRix.Core.Models.SymbolKind;

namespace NorlaRix.Core.Indexing.Roslyn;

/// <summary>
/// Only some node kinds are overridden; every other node falls through to the base walker, which
/// keeps descending so nested invocations are still reached.
/// </summary>
internal sealed class CSharpDeclarationWalker : CSharpSyntaxWalker
{
    private readonly CSharpIndexContext _ctx;
    /// <summary>
    /// Field scopes are pushed per type and local scopes per method or constructor, then popped
    /// after the descent; CSharpReceiverCapture.Classify reads this stack to type a call's
    /// receiver.
    /// </summary>
    private readonly CSharpVariableTypeCapture _vars = new();

    /// <summary>
    /// Node depth visits syntax nodes only, not tokens or trivia.
    /// </summary>
    public CSharpDeclarationWalker(string filePath, SourceText text) : base(SyntaxWalkerDepth.Node)
    {
        _ctx = new CSharpIndexContext(filePath, text);
    }

    /// <summary>
    /// ToResult wraps the context's live lists, so read this only after Visit has finished.
    /// </summary>
    public FileIndexResult Result => _ctx.ToResult();

    public override void VisitNamespaceDeclaration(NamespaceDeclarationSyntax node)
    {
        var name = node.Name.ToString();
        _ctx.Emit(name, SymbolKind.Namespace, node);
        // A dotted name such as A.B is pushed as one scope entry, so class C inside gets FullName
        // A.B.C; the namespace symbol itself was emitted before the push and keeps the outer
        // container.
        _ctx.PushScope(name, () => base.VisitNamespaceDeclaration(node));
    }

    public override void VisitFileScopedNamespaceDeclaration(FileScopedNamespaceDeclarationSyntax node)
    {
        var name = node.Name.ToString();
        _ctx.Emit(name, SymbolKind.Namespace, node);
        // The members after a file-scoped namespace are its children, so pushing it while
        // descending covers the rest of the file.
        _ctx.PushScope(name, () => base.VisitFileScopedNamespaceDeclaration(node));
    }

    public override void VisitClassDeclaration(ClassDeclarationSyntax node) =>
        VisitTypeDeclaration(node, SymbolKind.Class, captureShape: true, () => base.VisitClassDeclaration(node));

    public override void VisitStructDeclaration(StructDeclarationSyntax node) =>
        VisitTypeDeclaration(node, SymbolKind.Struct, captureShape: true, () => base.VisitStructDeclaration(node));

    public override void VisitRecordDeclaration(RecordDeclarationSyntax node) =>
        VisitTypeDeclaration(node, SymbolKind.Record, captureShape: true, () => base.VisitRecordDeclaration(node));

    /// <summary>
    /// Interfaces get no shape capture but still push a field scope and a parent scope.
    /// </summary>
    public override void VisitInterfaceDeclaration(InterfaceDeclarationSyntax node) =>
        VisitTypeDeclaration(node, SymbolKind.Interface, captureShape: false, () => base.VisitInterfaceDeclaration(node));

    /// <summary>
    /// Shared type-declaration handling: emit the declaration symbol, capture per-type shape
    /// (classes/structs/records), and descend as a scope (so children get a qualified container).
    /// </summary>
    private void VisitTypeDeclaration(TypeDeclarationSyntax node, SymbolKind kind, bool captureShape, Action descend)
    {
        var name = node.Identifier.Text;
        _ctx.Emit(name, kind, node, baseTypes: CSharpTypeNames.BaseTypeNames(node));
        if (captureShape)
            CSharpTypeShapeCapture.CaptureType(_ctx, node, name, kind);

        // Emit runs before the scope push, so class C in namespace N gets FullName N.C with
        // container N, while its members get container N.C; the field scope is popped afterwards
        // so a sibling type cannot see these fields.
        _vars.Push(CSharpVariableTypeCapture.FieldScope(node));
        _ctx.PushScope(name, descend);
        _vars.Pop();
    }

    public override void VisitEnumDeclaration(EnumDeclarationSyntax node)
    {
        _ctx.Emit(node.Identifier.Text, SymbolKind.Enum, node);
        // The base visit is never called here, so expressions inside the enum body add no
        // references; enum Color { Red } yields Color.Red with container Color.
        _ctx.PushScope(node.Identifier.Text, () =>
        {
            foreach (var member in node.Members)
                _ctx.Emit(member.Identifier.Text, SymbolKind.EnumMember, member);
        });
    }

    /// <summary>
    /// Delegates are not descended and record neither attributes nor used types.
    /// </summary>
    public override void VisitDelegateDeclaration(DelegateDeclarationSyntax node)
    {
        _ctx.Emit(node.Identifier.Text, SymbolKind.Delegate, node);
    }

    public override void VisitMethodDeclaration(MethodDeclarationSyntax node)
    {
        var returnType = node.ReturnType;
        var paramTypes = node.ParameterList.Parameters.Select(p => p.Type!);
        // Return and parameter types are passed as one list, so the method's used types mix both.
        var usedTypes = CSharpTypeNames.UsedTypeNames([returnType, .. paramTypes]);

        _ctx.Emit(node.Identifier.Text, SymbolKind.Method, node, CSharpAttributeCapture.Names(node.AttributeLists), usedTypes: usedTypes);
        CSharpTypeShapeCapture.CaptureCallable(_ctx, node);            // method's own shape
        _vars.Push(CSharpVariableTypeCapture.LocalScope(node));
        // The owner name depends only on scope and identifier, so overloads of M in N.C all
        // attribute their references to N.C.M.
        _ctx.PushMember(_ctx.FullNameOf(node.Identifier.Text), () => base.VisitMethodDeclaration(node));
        _vars.Pop();
    }

    public override void VisitConstructorDeclaration(ConstructorDeclarationSyntax node)
    {
        // Constructors have no return type and no callable shape capture, unlike methods.
        var paramTypes = node.ParameterList.Parameters.Select(p => p.Type!).ToArray();
        var usedTypes = CSharpTypeNames.UsedTypeNames(paramTypes);
        _ctx.Emit(node.Identifier.Text, SymbolKind.Constructor, node, CSharpAttributeCapture.Names(node.AttributeLists), usedTypes: usedTypes);
        _vars.Push(CSharpVariableTypeCapture.LocalScope(node));
        _ctx.PushMember(_ctx.FullNameOf(node.Identifier.Text), () => base.VisitConstructorDeclaration(node));
        _vars.Pop();
    }

    public override void VisitPropertyDeclaration(PropertyDeclarationSyntax node)
    {
        _ctx.Emit(node.Identifier.Text, SymbolKind.Property, node,
            CSharpAttributeCapture.Names(node.AttributeLists),
            usedTypes: CSharpTypeNames.UsedTypeNames([node.Type]));
        // Accessor bodies and initializers are visited under the property's FullName.
        _ctx.PushMember(_ctx.FullNameOf(node.Identifier.Text), () => base.VisitPropertyDeclaration(node));
    }

    public override void VisitEventDeclaration(EventDeclarationSyntax node)
    {
        // Events with accessors are not descended.
        _ctx.Emit(node.Identifier.Text, SymbolKind.Event, node);
    }

    public override void VisitFieldDeclaration(FieldDeclarationSyntax node)
    {
        // Every declarator shares this type list and the whole declaration's line span; for int a,
        // b = 1 both a and b are emitted, and only b's initializer is walked, owned by N.C.b.
        var fieldType = CSharpTypeNames.UsedTypeNames([node.Declaration.Type]);
        foreach (var v in node.Declaration.Variables)
            _ctx.Emit(v.Identifier.Text, SymbolKind.Field, node, usedTypes: fieldType);

        // Index initializer references with the field as their member scope, so any
        // references in the initializer are attributed to the field itself.
        foreach (var v in node.Declaration.Variables)
        {
            if (v.Initializer is not null)
                _ctx.PushMember(_ctx.FullNameOf(v.Identifier.Text), () => base.Visit(v.Initializer));
        }

        // Attributes are visited outside any PushMember, so at type level their references fall
        // back to the file's module pseudo-symbol as owner.
        foreach (var attr in node.AttributeLists)
            base.Visit(attr);
    }

    public override void VisitEventFieldDeclaration(EventFieldDeclarationSyntax node)
    {
        // Event field initializers are not walked.
        foreach (var v in node.Declaration.Variables)
            _ctx.Emit(v.Identifier.Text, SymbolKind.Event, node);
    }

    public override void VisitInvocationExpression(InvocationExpressionSyntax node)
    {
        // Base is visited after recording, so in a.F(b.G()) the reference to F is added before the
        // one to G, both owned by the innermost member scope.
        var calleeName = CSharpReceiverCapture.CalleeName(node.Expression);
        if (calleeName is not null)
        {
            // Receiver/qualifier for cross-file call resolution.
            var (recvKind, recvType) = CSharpReceiverCapture.Classify(node.Expression, _vars);
            _ctx.AddReference(calleeName, node, conditions: CallGuardCapture.Collect(node), receiverKind: recvKind, receiverType: recvType);
            CSharpCallSiteCapture.Capture(_ctx, node, calleeName, _ctx.LineOf(node));   // call-site fact
        }
        base.VisitInvocationExpression(node);
    }

    public override void VisitObjectCreationExpression(ObjectCreationExpressionSyntax node)
    {
        // Object creations record guard conditions but no receiver kind or type.
        var typeName = CSharpTypeNames.SimpleTypeName(node.Type);
        if (typeName is not null)
            _ctx.AddReference(typeName, node, conditions: CallGuardCapture.Collect(node));
        base.VisitObjectCreationExpression(node);
    }

    public override void VisitArgument(ArgumentSyntax node)
    {
        // Any bare identifier or member-access argument counts, so Run(x) records a reference
        // named x even when x is a local variable.
        var name = MethodGroupName(node.Expression);
        if (name is not null)
            _ctx.AddReference(name, node);
        base.VisitArgument(node);
    }

    public override void VisitAssignmentExpression(AssignmentExpressionSyntax node)
    {
        // Attributes a method-group on the right-hand side to the enclosing member's Owner.
        var name = MethodGroupName(node.Right);
        if (name is not null)
            _ctx.AddReference(name, node);
        base.VisitAssignmentExpression(node);
    }

    /// <summary>
    /// handler += obj.OnClick yields OnClick, since compound assignments are assignment expressions
    /// too; invocations, literals and other forms yield null.
    /// </summary>
    private static string? MethodGroupName(ExpressionSyntax expr) => expr switch
    {
        IdentifierNameSyntax id => id.Identifier.Text,
        MemberAccessExpressionSyntax ma => ma.Name.Identifier.Text,
        _ => null
    };
}
