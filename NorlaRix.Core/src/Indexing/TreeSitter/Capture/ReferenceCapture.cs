/*
 * Turns call, selector-call, instantiation, class-literal, import and JSX nodes into reference
 * records on a FileIndexContext. Each record is keyed either by a plain name or by a prefixed key
 * such as "@view:", "@fqcn:" or "@module:". FromCall is the fullest path: it finds the callee,
 * unwraps generic wrappers, takes the rightmost name and classifies the receiver using
 * ctx.VarTypes. It then gives the same callee to CallSiteCapture for the invocation edge and
 * checks the call's string arguments for view paths and backslash-qualified class names. The
 * language profile decides which node kinds are generic wrappers or call selectors, and whether
 * the string-argument and dotted-import rules apply. A receiver's type is found only if its
 * variable is already in ctx.VarTypes when the call is visited.
 */
using NorlaRix.Core.Indexing.Shared;
using NorlaRix.Core.Indexing.TreeSitter.Nodes;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;
using TreeSitter;

namespace NorlaRix.Core.Indexing.TreeSitter.Capture;

/// Walks parsed syntax for cross-file links: call sites, view renders,
/// instantiations, JSX components, FQCN strings, and import bindings.
internal sealed class ReferenceCapture
{
    /// <summary>
    /// Receivers spelled as one of these words, after trimming and compared case-sensitively, count
    /// as Self. ReceiverVarName also uses them to accept property receivers such as
    /// `$this-&gt;repo`.
    /// </summary>
    private static readonly HashSet<string> SelfReceivers = new(StringComparer.Ordinal)
    { "this", "$this", "self", "static", "parent", "super" };

    /// <summary>
    /// Supplies the grammar-specific node kinds and switches that every capture method consults.
    /// </summary>
    private readonly TreeSitterLanguageProfile _profile;
    private readonly ArgumentList _arguments;
    private readonly CallSiteCapture _callSites;

    public ReferenceCapture(TreeSitterLanguageProfile profile, ArgumentList arguments, CallSiteCapture callSites)
    {
        _profile = profile;
        _arguments = arguments;
        _callSites = callSites;
    }

    public void FromCall(FileIndexContext ctx, Node call)
    {
        // The first field present wins, so a node carrying both "function" and "name" takes its
        // callee from "function".
        var callee = call.GetChildForField("function")
            ?? call.GetChildForField("name")
            ?? call.GetChildForField("method")
            ?? call.GetChildForField("macro")
            // A call with no callee field names its callee as the first named child.
            ?? call.NamedChildren.FirstOrDefault();
        if (callee is null) return;

        callee = UnwrapGenericCallee(callee);
        // An empty name drops the whole call, including the call-site edge and the view and
        // class-name string checks below.
        var name = NodeQuery.Rightmost(callee);
        if (string.IsNullOrEmpty(name)) return;
        var (receiverKind, receiverType) = ClassifyReceiver(ctx, call, callee);
        ctx.AddReference(name, call, receiver: receiverKind, receiverType: receiverType);
        // A call is also an invocation edge — `caller -[call]-> callee`.
        _callSites.Capture(ctx, call, callee, name);
        // The view and string checks run on every call with a name, whatever the receiver
        // classification was.
        CaptureViewRender(ctx, call, name);
        CaptureFqcnStringArguments(ctx, call);
    }

    /// <summary>
    /// Descends at most four levels and stops early at a wrapper with no "function" field, so a
    /// deeper nesting keeps the node reached after four steps.
    /// </summary>
    private Node UnwrapGenericCallee(Node callee)
    {
        // Generic-call wrappers nest the real callee under their `function` field; descend a bounded number of levels.
        for (var i = 0; i < 4 && _profile.GenericCalleeKinds.Contains(callee.Type); i++)
        {
            var inner = callee.GetChildForField("function");
            if (inner is null) break;
            callee = inner;
        }
        return callee;
    }

    private void CaptureViewRender(FileIndexContext ctx, Node call, string name)
    {
        // A name in ViewRenderCalls uses its first string argument and is never looked up as a
        // template loader. A loader resolves its path from up to three string arguments. A null or
        // empty path records nothing.
        var path =
            ReferenceCatalog.ViewRenderCalls.Contains(name) ? ArgumentList.FirstString(call)
            : ReferenceCatalog.TemplateLoaders.TryGetValue(name, out var loader)
                ? ReferenceCatalog.ResolveLoaderName(loader, _arguments.Strings(call, 3))
                : null;
        if (path is { Length: > 0 }) ctx.AddReference("@view:" + path, call);
    }

    // String arguments spelling a backslash-qualified class name reference that class.
    private void CaptureFqcnStringArguments(FileIndexContext ctx, Node call)
    {
        if (!_profile.FqcnStringArguments) return;
        // Only the first four string arguments are examined.
        foreach (var s in _arguments.Strings(call, 4))
            if (IsQualifiedClassName(s)) ctx.AddReference("@fqcn:" + s, call);
    }

    private static bool IsQualifiedClassName(string s)
    {
        // Backslash-separated only, with an uppercase last segment free of underscores.
        var sep = s.LastIndexOf('\\');
        if (sep <= 0 || sep == s.Length - 1) return false;
        var last = s[(sep + 1)..];
        return char.IsUpper(last[0]) && !last.Contains('_');
    }

    /// <summary>
    /// The selector node follows its callee, so the callee is read as the selector's previous named
    /// sibling.
    /// </summary>
    public void FromSelectorCall(FileIndexContext ctx, Node selector)
    {
        var previous = selector.PreviousNamedSibling;
        if (previous is null) return;
        string? name;
        ReceiverKind receiverKind = ReceiverKind.None;
        if (previous.Type == _profile.CallSelectorKind)
        {
            // The previous node is the callee expression itself, so its receiver is always present.
            name = NodeQuery.Rightmost(previous);
            if (!NodeQuery.IsIdentifierText(name)) return;
            receiverKind = ReceiverKind.Instance;
        }
        else if (previous.Type.EndsWith("identifier", StringComparison.Ordinal))
        {
            // A bare identifier callee keeps ReceiverKind.None, since nothing stands before it.
            name = previous.Text;
        }
        else return;
        if (string.IsNullOrEmpty(name)) return;
        ctx.AddReference(name, selector, referenceNode: previous, receiver: receiverKind);
        // The call site gets the receiver's source text instead of a classified kind.
        _callSites.Capture(ctx, selector, previous, name, receiverOverride: ReceiverOf(previous));
    }

    private static string ReceiverOf(Node previous)
    {
        var r = previous.PreviousNamedSibling;
        if (r is null) return string.Empty;
        var t = r.Text.Trim();
        // A short dotted identifier chain is kept; anything else yields the empty sentinel.
        return t.Length is > 0 and < 80 && t.All(static c => char.IsLetterOrDigit(c) || c is '.' or '_')
            ? t : string.Empty;
    }

    public void FromInstantiation(FileIndexContext ctx, Node node)
    {
        var typeNode = node.GetChildForField("constructor") ?? node.GetChildForField("type");
        // A typed field uses its rightmost name, and otherwise the node's first name is used.
        // Either way, a null result falls back to the qualified-name child.
        var name = typeNode is not null
            ? NodeQuery.Rightmost(typeNode)
            : NodeQuery.First(node);
        name ??= QualifiedInstantiationName(node);
        if (string.IsNullOrEmpty(name)) return;
        ctx.AddReference(name, node);
    }

    private static string? QualifiedInstantiationName(Node node)
    {
        // PHP's `new Foo\Bar()` parses the class name as a `qualified_name` child with no
        // "type"/"constructor" field; record the qualified name, or its last segment when
        // it is not class-shaped.
        var qualified = node.NamedChildren.FirstOrDefault(static c => c.Type == "qualified_name");
        if (qualified is null) return null;
        var qualifiedText = qualified.Text.Trim();
        if (qualifiedText.Length == 0) return null;
        var lastSegment = qualifiedText.Split('\\')[^1].Trim();
        // For example, `new App\Models\User()` yields "@fqcn:App\Models\User", and `new Foo\bar()`
        // yields "bar" because its last segment is lowercase.
        return IsQualifiedClassName(qualifiedText)
            ? "@fqcn:" + qualifiedText
            : lastSegment.Length > 0 ? lastSegment : null;
    }

    // `Foo::class` / Java's `Foo.class` — the operand names a type.
    public void FromClassLiteral(FileIndexContext ctx, Node node)
    {
        var literalKind = node.NamedChildren.LastOrDefault();
        // The last named child must read exactly "class". The first named child is the type being
        // named.
        if (literalKind is null || literalKind.Text != "class") return;
        var target = node.NamedChildren.FirstOrDefault();
        if (target is null) return;
        var text = target.Text.Trim();
        // `App\User::class` becomes "@fqcn:App\User", and `com.x.Foo.class` becomes "Foo".
        var name = text.Contains('\\') ? "@fqcn:" + text : text.Split('.', '/')[^1].Trim();
        if (name.Length == 0 || name == "@fqcn:") return;
        ctx.AddReference(name, node);
    }

    public void FromImport(FileIndexContext ctx, Node import)
    {
        // Bound names and module specifiers are both recorded at module scope, because an import
        // binds for the whole file.
        foreach (var name in ImportedNames(import))
            ctx.AddModuleScopeReference(name, import);
        foreach (var specifier in ImportSpecifiers(import))
            ctx.AddModuleScopeReference("@module:" + specifier, import);
    }

    private IEnumerable<string> ImportSpecifiers(Node import)
    {
        var source = import.GetChildForField("source") ?? import.GetChildForField("module_name")
            ?? import.NamedChildren.FirstOrDefault(static c => c.Type == "string");
        // A source node yields at most one specifier and ends the method, so the dotted-path scan
        // never runs for it.
        if (source is not null)
        { var spec = NodeText.Content(source).Trim(); if (spec is { Length: > 0 }) yield return spec; yield break; }
        if (!_profile.DottedImportModulePath) yield break;

        // No source field: the specifier is the dotted module path itself; an aliased import wraps it.
        foreach (var child in import.NamedChildren)
        {
            // In `import a.b as c` the aliased node's name field is the dotted path "a.b".
            // Children that are not dotted names are skipped.
            var nameNode = child.Type == "aliased_import" ? child.GetChildForField("name") : child;
            if (nameNode is null || nameNode.Type != "dotted_name") continue;
            var inner = NodeText.Content(nameNode).Trim();
            if (inner is { Length: > 0 }) yield return inner;
        }
    }

    /// Local binding names an import statement binds — alias, specifier, or
    /// identifier — skipping the keyword and container nodes around them.
    private static IEnumerable<string> ImportedNames(Node import)
    {
        // The set removes duplicates. The word "type" is never recorded as a binding.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void add(string? name) { if (name is { Length: > 0 } && name != "type") seen.Add(name); }
        void walk(Node n)
        {
            foreach (var child in n.Children)
            {
                switch (child.Type)
                {
                    case "import_specifier":
                        // An alias beats the imported name, so `{ a as b }` binds "b".
                        add(child.GetChildForField("alias")?.Text ?? child.GetChildForField("name")?.Text
                            ?? NodeQuery.First(child));
                        break;
                    case "qualified_name" or "scoped_identifier":
                        // Qualified names bind their last segment, so `Foo\Bar` binds "Bar".
                        add(QualifiedName.Tail(child.Text));
                        break;
                    // Keywords, strings and namespace containers are skipped without descending
                    // into them.
                    case "string" or "import" or "from" or "type" or "use" or "as"
                        or "namespace_name" or "namespace_name_as_prefix" or "namespace_aliasing_clause":
                        break;
                    default:
                        // Identifier-like leaves bind their tail, and any other node is walked
                        // recursively.
                        if (child.Type.EndsWith("identifier", StringComparison.Ordinal))
                            add(QualifiedName.Tail(child.Text));
                        else
                            walk(child);
                        break;
                }
            }
        }
        walk(import);
        return seen;
    }

    public void FromJsx(FileIndexContext ctx, Node element)
    {
        var name = element.GetChildForField("name")?.Text; if (string.IsNullOrEmpty(name)) return;
        var dot = name.LastIndexOf('.'); // member-expression JSX names — keep the tail
        // `Ui.Button` keeps "Button". A lowercase tag such as "div", or the empty tail of a
        // trailing dot, is dropped below.
        var tag = (dot < 0 ? name : name[(dot + 1)..]);
        // Only capitalised tags name components.
        if (tag.Length == 0 || !char.IsUpper(tag[0])) return;
        ctx.AddReference(tag, element);
    }

    // Classifies a call's receiver and, where known, names the receiver's type.
    private static (ReceiverKind Kind, string? Type) ClassifyReceiver(FileIndexContext ctx, Node call, Node callee)
    {
        // The call's own receiver fields come first. Only an access-expression callee supplies the
        // receiver otherwise.
        var receiver = call.GetChildForField("object") ?? call.GetChildForField("scope") ?? call.GetChildForField("receiver");
        if (receiver is null && NodeQuery.IsAccess(callee))
            receiver = callee.GetChildForField("object") ?? callee.GetChildForField("value") ?? callee.NamedChildren.FirstOrDefault();
        if (receiver is null) return (ReceiverKind.None, null);
        var text = receiver.Text.Trim();
        // The checks run in order Self, Chained, Static, then Instance, so `this` is never treated
        // as a class even if the call is scoped.
        if (SelfReceivers.Contains(text)) return (ReceiverKind.Self, null);
        if (NodeQuery.IsCall(receiver)) return (ReceiverKind.Chained, null);
        bool isScopedCall = call.Type.Contains("scoped", StringComparison.Ordinal);
        // "App\Models\User" gives "User", and a trailing scope such as "A::" gives "A".
        string tail = QualifiedName.TailWithScope(text);
        // A scoped call, or an uppercase non-variable identifier, addresses a class.
        if (tail.Length > 0 && (isScopedCall || (receiver.Type.Contains("identifier", StringComparison.Ordinal) && !text.StartsWith('$') && char.IsUpper(tail[0]))))
            return (ReceiverKind.Static, tail);
        var varName = ReceiverVarName(receiver);
        // Without a known variable type the receiver is still Instance, with a null type.
        if (varName is { Length: > 0 } && ctx.VarTypes.TryGetValue(varName, out var type)) return (ReceiverKind.Instance, type);
        return (ReceiverKind.Instance, null);
    }

    private static string? ReceiverVarName(Node receiver)
    {
        // For an access receiver, only a property of a self receiver gives a variable name.
        // `$this->repo` gives "repo", and `$user->repo` gives null.
        if (NodeQuery.IsAccess(receiver))
        {
            var obj = receiver.GetChildForField("object") ?? receiver.GetChildForField("value") ?? receiver.NamedChildren.FirstOrDefault();
            if (obj is null || !SelfReceivers.Contains(obj.Text.Trim())) return null;
            var prop = receiver.GetChildForField("property") ?? receiver.GetChildForField("name") ?? receiver.GetChildForField("field")
                ?? receiver.NamedChildren.LastOrDefault();
            return prop?.Text.TrimStart('$', '@');
        }
        // A plain receiver drops leading "$" and "@", so "$user" looks up "user".
        return receiver.Text.TrimStart('$', '@');
    }
}
