/*
 * Turns a call node into a CallFact on the file context, but only when the call carries string
 * evidence or is a block directive, and only while the file has fewer than 600 recorded call
 * sites. Capture reads string arguments (at most 8) and flattened argument segments (at most 24)
 * through the shared ArgumentList. It then derives the receiver, class arguments, object keys,
 * type arguments and enclosing directive calls. The language profile decides every
 * grammar-specific kind check, and each list helper returns an empty array rather than null when
 * nothing matches.
 */
using NorlaRix.Core.Indexing.Shared;
using NorlaRix.Core.Indexing.TreeSitter.Nodes;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;
using TreeSitter;

namespace NorlaRix.Core.Indexing.TreeSitter.Capture;

/// <summary>
/// Records a call site with its arguments, receiver, type arguments, object keys and the block
/// directives that enclose it.
/// </summary>
internal sealed class CallSiteCapture
{
    private readonly TreeSitterLanguageProfile _profile;
    private readonly ArgumentList _arguments;

    public CallSiteCapture(TreeSitterLanguageProfile profile, ArgumentList arguments)
    {
        _profile = profile;
        _arguments = arguments;
    }

    public void Capture(FileIndexContext ctx, Node call, Node callee, string method, string? receiverOverride = null)
    {
        // Per-file cap: once 600 call sites exist, every later call in the file is dropped without
        // a record.
        if (ctx.CallSites.Count >= 600) return;
        var args = _arguments.Strings(call, 8);
        // Segments are read before the gate because a literal segment alone can qualify the call.
        var segments = _arguments.Segments(call, 24);
        // A usage must hold a string argument, a literal segment, a nested string, or be a
        // block directive.
        if (args.Count == 0
            && !segments.Any(s => s.IsLiteral)
            && !_arguments.NamesLiteral(call)
            && !IsBlockDirective(call, method))
            return;

        ctx.AddCallSite(new CallFact
        {
            Method = method,
            Receiver = receiverOverride ?? ReceiverText(call, callee),
            StringArgs = args,
            ClassArgs = ClassArguments(call),
            ObjectKeys = ObjectKeyArguments(call),
            TypeArgs = TypeArguments(call),
            ArgSegments = segments,
            EnclosingCalls = Ancestors(call),
            EnclosingFullName = ctx.Owner(),
            FilePath = ctx.FilePath,
            Line = call.StartPosition.Row + 1
        });
    }

    /// <summary>A block-directive invocation: a reference-catalog directive (describe/it/beforeEach...)
    /// carrying a block literal as an argument, so nested calls read it as their parent.</summary>
    private bool IsBlockDirective(Node call, string method)
    {
        // A profile with no block argument kinds never reports a directive, even for a catalog
        // name.
        if (_profile.BlockArgumentKinds.Count == 0 || !ReferenceCatalog.BlockCalls.Contains(method))
            return false;
        if (_arguments.Of(call) is not { } args)
            return false;
        return _profile.BlockArgumentKinds.Contains(args.Type);
    }

    /// <summary>Directive invocations enclosing this call, innermost first ("describe").</summary>
    private IReadOnlyList<CallAncestor> Ancestors(Node call)
    {
        if (_profile.BlockArgumentKinds.Count == 0)
            return Array.Empty<CallAncestor>();
        List<CallAncestor>? result = null;
        var node = call.Parent;
        // Climbs from the call's parent to the root, stopping once 12 enclosers are collected.
        while (node is not null && (result?.Count ?? 0) < 12)
        {
            // An encloser is a block argument whose parent is a call with a readable name.
            if (_profile.BlockArgumentKinds.Contains(node.Type)
                && node.Parent is { } parent
                && _profile.CallKinds.Contains(parent.Type))
            {
                var name = HeadName(parent);
                if (name is { Length: > 0 })
                {
                    (result ??= new List<CallAncestor>()).Add(new CallAncestor(name, parent.StartPosition.Row + 1));
                    // Resumes above the directive call, so its own callee nodes are not revisited;
                    // a call inside `it(() => ...)` inside `describe(...)` yields [it, describe].
                    node = parent.Parent;
                    continue;
                }
            }
            // A block argument whose parent call has no readable name is not recorded, and the
            // climb continues.
            node = node.Parent;
        }
        return result is { Count: > 0 } ? result : Array.Empty<CallAncestor>();
    }

    /// <summary>The call's method name: the rightmost name of its callee, after peeling up to six
    /// nested call and generic-callee layers.</summary>
    private string HeadName(Node call)
    {
        var callee = call.GetChildForField("function");
        for (var hops = 0; hops < 6 && callee is not null; hops++)
        {
            // For `describe.each(t)("x", fn)` the callee call is peeled to `describe.each`, and
            // Rightmost then gives `each`.
            if (!_profile.CallKinds.Contains(callee.Type) && !_profile.GenericCalleeKinds.Contains(callee.Type))
                break;
            callee = callee.GetChildForField("function");
        }
        // A callee chain that ends in nothing yields an empty name, which Ancestors treats as
        // unreadable.
        return callee is null ? string.Empty : NodeQuery.Rightmost(callee) ?? string.Empty;
    }

    private IReadOnlyList<string> TypeArguments(Node call)
    {
        if (!_profile.CaptureCallTypeArguments)
            return Array.Empty<string>();
        // Type arguments are looked for first as a child of the call, then as a child of its
        // callee.
        var node = FindTypeArguments(call)
            ?? (call.GetChildForField("function") is { } callee ? FindTypeArguments(callee) : null);
        if (node is null)
            return Array.Empty<string>();
        List<string>? types = null;
        foreach (var child in node.NamedChildren)
        {
            // At most 8 type names are kept.
            if (types is { Count: >= 8 })
                break;
            var tail = QualifiedName.Tail(child.Text);
            // Empty tails are skipped, so a type argument that leaves an empty tail adds nothing.
            if (tail.Length > 0)
                (types ??= new List<string>()).Add(tail);
        }
        return types is { Count: > 0 } ? types : Array.Empty<string>();
    }

    private Node? FindTypeArguments(Node node)
        => node.NamedChildren.FirstOrDefault(c => _profile.TypeArgumentKinds.Contains(c.Type));

    private static string ReceiverText(Node call, Node callee)
    {
        // The first field found wins, in this order: call scope, call object, callee object,
        // callee scope.
        var node = call.GetChildForField("scope") ??
                   call.GetChildForField("object") ??
                   callee.GetChildForField("object") ??
                   callee.GetChildForField("scope");
        if (node is not null)
            return node.Text.Trim();
        var text = callee.Text.Trim();
        var dot = text.LastIndexOf('.');
        // Falls back to the callee text before its last dot: `a.b.c` gives `a.b`, while `foo` or a
        // leading-dot text gives an empty receiver.
        return dot > 0 ? text[..dot].Trim() : string.Empty;
    }

    private List<string> ClassArguments(Node call)
    {
        var result = new List<string>();
        if (_arguments.Of(call) is not { } argsNode)
            return result;

        // Generic type arguments of each argument, then `X::class` constants, tail-normalized.
        if (_profile.CaptureCallTypeArguments)
            foreach (var child in argsNode.NamedChildren)
                if (FindTypeArguments(child) is { } args)
                    foreach (var type in args.NamedChildren)
                    {
                        var tail = QualifiedName.Tail(type.Text);
                        // Duplicates are dropped and first-seen order is kept, across both passes.
                        if (tail.Length > 0 && !result.Contains(tail))
                            result.Add(tail);
                    }

        // The walk includes the argument node and every nested descendant, so `X::class` inside an
        // array argument still counts.
        foreach (var node in NodeQuery.Descendants(argsNode, includeSelf: true))
        {
            if (node.Type == "class_constant_access_expression")
            {
                var names = node.NamedChildren.ToList();
                // Only a constant access whose last named child is the name `class` qualifies;
                // `Foo::class` adds the tail of `Foo`.
                if (names.Count >= 2 && names[^1].Type == "name" && names[^1].Text.Trim() == "class")
                {
                    var className = QualifiedName.Tail(names[0].Text);
                    if (className.Length > 0 && !result.Contains(className))
                        result.Add(className);
                }
            }
        }

        return result;
    }

    private IReadOnlyList<string> ObjectKeyArguments(Node call)
    {
        // Empty when the profile declares no object-literal kinds or the call has no argument
        // node.
        if (_profile.ObjectLiteralKinds.Count == 0 || _arguments.Of(call) is not { } argsNode)
            return Array.Empty<string>();

        List<string>? keys = null;
        // Only direct arguments that are object literals are read, not literals nested deeper.
        foreach (var child in argsNode.NamedChildren)
            if (_profile.ObjectLiteralKinds.Contains(child.Type))
                foreach (var prop in child.NamedChildren)
                {
                    // Cap the keys per object literal.
                    if (keys is { Count: >= 100 })
                        break;
                    // A pair contributes its key field text and a shorthand property its own text;
                    // any other member kind yields null and is skipped.
                    var name = prop.Type switch
                    {
                        "pair" => prop.GetChildForField("key")?.Text,
                        "shorthand_property_identifier" or "shorthand_property_identifier_pattern" => prop.Text,
                        _ => null
                    };
                    // Surrounding quotes and backticks are trimmed, so `"id": 1` and `id: 1` both
                    // give `id`.
                    name = name?.Trim().Trim('"', '\'', '`');
                    if (!string.IsNullOrEmpty(name))
                        (keys ??= new List<string>()).Add(name);
                }
        return keys is { Count: > 0 } ? keys : Array.Empty<string>();
    }
}
