using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Indexing.TreeSitter.Capture;
using NorlaRix.Core.Indexing.TreeSitter.Nodes;
using NorlaRix.Core.Models;
using TreeSitter;

namespace NorlaRix.Core.Indexing.TreeSitter;

/// <summary>A tree-sitter-backed <see cref="ILanguageIndexer"/>.
/// Driven entirely by a <see cref="TreeSitterLanguageProfile"/>: the profile supplies the
/// grammar node-kind vocabulary and the few decisions where grammars diverge between
/// languages, so this class stays grammar-agnostic and a new language is added by writing
/// a profile rather than another walker.
/// <para><b>Algorithm.</b> One pass over the tree. Declarations are resolved by name and
/// pushed onto a scope stack, so every reference recorded while walking that subtree is
/// attributed to the innermost enclosing symbol with no after-the-fact range resolution.</para>
/// <para><b>Member definitions</b> are placed under the owner reported by
/// <see cref="DeclarationCapture.MemberAssignmentOwner"/> when there is one, and under the
/// current container otherwise.</para>
/// <para><b>JSX.</b> A JSX element is recorded through <see cref="ReferenceCapture.FromJsx"/>
/// and its children are then walked like any other node.</para>
/// <para>A grammar node whose kind is on no list falls through to generic child traversal,
/// so nothing nested under it is dropped.</para>
/// </summary>
public sealed class TreeSitterIndexer : ILanguageIndexer, IDisposable
{
    /// <summary>
    /// Every capture is built from this one profile, so the indexer never mixes vocabularies from
    /// two grammars.
    /// </summary>
    private readonly TreeSitterLanguageProfile _profile;
    private readonly DeclarationCapture _declarations;
    private readonly DecoratorCapture _decorators;
    private readonly TypeShapeCapture _typeShapes;
    private readonly VariableTypeCapture _variableTypes;
    private readonly CallSiteCapture _callSites;
    private readonly ReferenceCapture _references;
    private readonly ArgumentList _arguments;
    /// <summary>
    /// Serializes Index and Dispose: the parser, the scope state held in the walk and the pending
    /// decorators are shared, so only one file is indexed at a time.
    /// </summary>
    private readonly object _gate = new();

    private global::TreeSitter.Language? _language;
    private Parser? _parser;

    // Decorators read off a wrapper node (see Handle). They are held for the first
    // declaration reached beneath the wrapper and cleared once the wrapper has been walked.
    private IReadOnlyList<DecoratorShape> _pendingDecorators = DecoratorCapture.None;

    /// <summary>
    /// Construction order matters: FieldCapture is shared by the type-shape and variable-type
    /// captures, and the argument list is shared by call-site and reference capture.
    /// </summary>
    public TreeSitterIndexer(TreeSitterLanguageProfile profile)
    {
        _profile = profile;
        _arguments = new ArgumentList(profile);
        _declarations = new DeclarationCapture(profile);
        _decorators = new DecoratorCapture(profile);
        var fields = new FieldCapture(profile, _decorators);
        _typeShapes = new TypeShapeCapture(profile, fields);
        _variableTypes = new VariableTypeCapture(profile, fields);
        _callSites = new CallSiteCapture(profile, _arguments);
        _references = new ReferenceCapture(profile, _arguments, _callSites);
    }

    public string Language => _profile.DisplayName;

    public IReadOnlyCollection<string> Extensions => _profile.Extensions;

    public FileIndexResult Index(string filePath, string sourceText)
    {
        try
        {
            lock (_gate)
            {
                // Created once and reused for the indexer's lifetime.
                _parser ??= CreateParser();
                var ctx = new FileIndexContext(filePath, sourceText, _profile.DisplayName);
                // Reset in case an earlier file threw while decorators were still pending, so they
                // never leak onto this file's first declaration.
                _pendingDecorators = DecoratorCapture.None;
                // The tree is disposed when the lock block ends. Nodes must not be kept past that
                // point.
                using var tree = _parser.Parse(sourceText);
                var root = tree?.RootNode;
                if (root is not null)
                {
                    // Variable types are collected over the whole tree before the walk, so a
                    // reference can use a variable's type even where the variable is declared
                    // later in the file.
                    _variableTypes.Collect(ctx, root);
                    Walk(root, ctx);
                }
                // A null tree or root still yields a result with no symbols rather than failing.
                return ctx.ToResult();
            }
        }
        catch (Exception ex)
        {
            // Any failure in parsing or capture is swallowed and yields an empty result for the
            // file, so one bad file never stops indexing the rest. Details are printed only when
            // TS_DEBUG is exactly "1".
            if (Environment.GetEnvironmentVariable("TS_DEBUG") == "1") Console.Error.WriteLine(
                $"TS-ERR [{_profile.TreeSitterName}] {ex.GetType().Name}: {ex.Message}");
            return FileIndexResult.Empty(filePath, _profile.DisplayName);
        }
    }

    private Parser CreateParser()
    {
        // The language is kept in a field so Dispose can release it along with the parser.
        _language = new global::TreeSitter.Language(_profile.TreeSitterName);
        return new Parser(_language);
    }

    private void Walk(Node node, FileIndexContext ctx)
    {
        // Only named children are visited, so anonymous punctuation and keyword tokens are
        // skipped.
        foreach (var child in node.NamedChildren) Handle(child, ctx);
    }

    private void Handle(Node child, FileIndexContext ctx)
    {
        var type = child.Type;

        // References are captured on whatever node they appear as, and the walk below
        // still descends through a call's arguments for nested references.
        if (_profile.CallKinds.Contains(type)) _references.FromCall(ctx, child);
        // A member selector carrying an argument list is recorded as a call too.
        if (type == _profile.CallSelectorKind && _arguments.IsCallSelector(child))
            _references.FromSelectorCall(ctx, child);
        // These checks are not exclusive: a node matching several lists is recorded once for each
        // list it matches before the walk goes on.
        if (_profile.InstantiationKinds.Contains(type)) _references.FromInstantiation(ctx, child);
        // Imports return early, so nothing beneath an import statement is walked or attributed.
        if (_profile.ImportKinds.Contains(type)) { _references.FromImport(ctx, child); return; }
        if (_profile.ClassLiteralKinds.Contains(type)) _references.FromClassLiteral(ctx, child);
        // JSX returns after walking its children, so a JSX node is never also treated as a
        // declaration.
        if (_profile.JsxElementKinds.Contains(type)) { _references.FromJsx(ctx, child); Walk(child, ctx); return; }

        if (_profile.PrefixKinds.Contains(type))
        {
            // The prefix stays set on the context for the rest of the file. It is not scoped to
            // this node.
            var name = DeclarationCapture.ResolvePrefixName(child);
            if (!string.IsNullOrEmpty(name))
            {
                // Anchored at a symbol of its own so components resolve and occurrences have a target.
                ctx.Prefix = name;
                ctx.AddSymbol(ctx.MakeSymbol(
                    name, name, SymbolKind.Namespace,
                    null, child, null, null, null));
            }
            Walk(child, ctx);
            return;
        }

        if (_profile.DecoratorWrapperKinds.Contains(type))
        {
            // Decorators are held only while this wrapper's subtree is walked. Nested wrappers
            // overwrite them, and the first declaration beneath takes and clears them.
            _pendingDecorators = _decorators.ReadWrapped(child);
            Walk(child, ctx);
            _pendingDecorators = DecoratorCapture.None;
            return;
        }

        // Any kind outside the declaration map is only traversed, which keeps nested declarations
        // and references.
        if (!_profile.Declarations.TryGetValue(type, out var symbolKind))
        {
            Walk(child, ctx);
            return;
        }

        HandleDeclaration(child, ctx, type, symbolKind);
    }

    private void HandleDeclaration(Node child, FileIndexContext ctx, string kind, SymbolKind symbolKind)
    {
        // Not every function-valued node declares a function; see DeclarationCapture.IsFunctionValued.
        if (_profile.FunctionValuedKinds.Contains(kind) && !_declarations.IsFunctionValued(child))
        {
            // This is not a declaration, so its children are walked in the enclosing scope and no
            // scope is pushed.
            Walk(child, ctx); return;
        }

        // A member definition is placed under its owning symbol rather than the current
        // container. See DeclarationCapture.MemberAssignmentOwner.
        var memberOwner = _declarations.MemberAssignmentOwner(child);
        var name = _declarations.ResolveName(child);
        if (string.IsNullOrEmpty(name))
        {
            // An unnamed declaration records nothing, and its references fall to the enclosing
            // scope.
            Walk(child, ctx); return;
        }

        // The pending decorators are taken before the walk continues, so they apply to this
        // declaration only and not to declarations nested inside it.
        var pendingDecorators = _pendingDecorators;
        _pendingDecorators = DecoratorCapture.None;
        var hostDecorators = _profile.CaptureHostDecoratorArgs ? _decorators.ReadHost(child) : DecoratorCapture.None;
        // Wrapper decorators take priority. Host decorators are used only when the wrapper
        // supplied none.
        var decorators = pendingDecorators.Count > 0 ? pendingDecorators : hostDecorators;

        // Silent kinds still push a scope below, but they add no symbol.
        var silent = _profile.SilentKinds.Contains(kind);

        var container = memberOwner ?? ctx.Container;
        // Example: name "run" under container "A.B" gives "A.B.run". With no container, the name
        // stands alone.
        var qualified = container is null ? name : container + "." + name;

        // A function declared directly inside a type scope is recorded as a method.
        var effectiveKind = symbolKind == SymbolKind.Function
            && ctx.InnerScopeKind is { } nested && SymbolKindRules.IsTypeScope(nested)
            ? SymbolKind.Method
            : symbolKind;

        // The scope below is pushed with the declared kind, not effectiveKind.
        if (!silent)
        {
            // Only a genuine type carries member shape.
            var shapeType = SymbolKindRules.CapturesTypeShape(symbolKind);

            // Base types are read from the declaration's node, never from its raw text.
            var baseTypes = shapeType ? _typeShapes.CollectBaseTypes(child) : null;

            // A member's declared annotations, merged with the decorators pending from a wrapper.
            var annotations = DecoratorCapture.MergeAnnotations(
                pendingDecorators,
                shapeType || _profile.CaptureCallableAnnotations && effectiveKind is SymbolKind.Method or SymbolKind.Field or SymbolKind.Function
                    ? _typeShapes.CollectAnnotations(child) : null);
            // The types a declaration uses in its own signature.
            var usedTypes = _typeShapes.CollectUsedTypes(child, effectiveKind);

            ctx.AddSymbol(ctx.MakeSymbol(name, qualified, effectiveKind, container, child, baseTypes, annotations, usedTypes));

            if (shapeType)
                _typeShapes.CaptureType(ctx, child, name, qualified, symbolKind, decorators);
            else if (decorators.Count > 0)
                TypeShapeCapture.CaptureCallable(ctx, name, qualified, effectiveKind, child, decorators);
        }

        // Declarations absorb their children's references into themselves rather than
        // into the file — push a scope so members attribute correctly.
        ctx.PushScope(name, symbolKind);
        // PopScope runs in finally so the stack stays balanced even if walking the subtree throws.
        try { Walk(child, ctx); }
        finally { ctx.PopScope(); }
    }

    public void Dispose()
    {
        // Taken under the gate so a parser is never disposed while a file is being parsed. A later
        // Index call would create a new one.
        lock (_gate)
        {
            _parser?.Dispose();
            _parser = null;
            _language?.Dispose();
            _language = null;
        }
    }
}
