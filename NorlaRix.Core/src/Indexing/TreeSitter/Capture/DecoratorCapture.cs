using NorlaRix.Core.Indexing.Shared;
using NorlaRix.Core.Indexing.TreeSitter.Nodes;
using NorlaRix.Core.Models;
using global::TreeSitter;

namespace NorlaRix.Core.Indexing.TreeSitter.Capture;

/// <summary>
/// The profile-driven decorator walker: both shapes a language can declare — a
/// node WRAPPING its declaration (sibling/peer style, Python/TS) and ANNOTATIONS
/// ATTACHED to it (host style, Java/C#) — plus the class-reference rules the
/// type-selection tier reads off decorator arguments.
/// </summary>
internal sealed class DecoratorCapture(TreeSitterLanguageProfile profile)
{
    /// <summary>The shared empty result.</summary>
    internal static readonly IReadOnlyList<DecoratorShape> None = [];

    /// <summary>The fixed empty argument list behind a decorator's name and a name-only argument.</summary>
    internal static readonly IReadOnlyList<string> NoArgs = [];

    /// <summary>
    /// The argument-list node kinds across grammars.
    /// </summary>
    private static readonly HashSet<string> AttrArgListKinds = new(StringComparer.Ordinal)
    {
        "arguments",
        "annotation_argument_list",
        "value_arguments",
        "token_tree",
    };

    /// <summary>
    /// The wrapped (sibling/peer) decorators — the named children of the wrapper
    /// whose kind is the profile's decorator kind, in source order.
    /// </summary>
    public IReadOnlyList<DecoratorShape> ReadWrapped(Node wrapper)
    {
        var wrappersInOrder = new List<DecoratorShape>();
        foreach (var c in wrapper.NamedChildren)
        {
            if (c.Type != profile.DecoratorKind)
            {
                continue;
            }

            wrappersInOrder.Add(ReadWrappedOne(c));
        }

        // The shared empty list is returned rather than the new one, so a declaration without
        // decorators allocates nothing it keeps; callers must not mutate the result.
        return wrappersInOrder.Count > 0 ? wrappersInOrder : None;
    }

    /// <summary>
    /// One wrapped decorator: a <c>call</c> yields its function text and the string
    /// literals among its arguments; any other form yields its own text without arguments.
    /// </summary>
    private static DecoratorShape ReadWrappedOne(Node decorator)
    {
        var innermost = decorator.NamedChildren.FirstOrDefault();
        if (innermost is null)
        {
            // A decorator with no named children yields an empty name and no arguments rather than
            // being dropped, so the count still matches the decorator nodes seen.
            return new(string.Empty, []);
        }

        if (innermost.Type != "call")
        {
            return new(innermost.Text.Trim(), NoArgs);
        }

        // The callee text is kept whole, so a dotted callee such as a.b stays dotted here; only
        // MergeAnnotations cuts it down to the last segment.
        var name = innermost.GetChildForField("function")?.Text?.Trim() ?? string.Empty;
        var args = new List<string>();
        var argList = innermost.GetChildForField("arguments");
        if (argList is not null)
        {
            CollectStringLiterals(argList, args);
        }

        return new(name, args);
    }

    private static void CollectStringLiterals(Node node, List<string> into)
    {
        // Every string literal below the argument list is collected, including ones nested inside
        // inner calls or keyword values, in tree order.
        foreach (var n in NodeQuery.Descendants(node, true))
        {
            if (n.Type is "string")
            {
                into.Add(NodeText.Content(n));
            }
        }
    }

    /// <summary>
    /// The attached (host) annotation list — the sibling decorators stacked just
    /// above a declaration, then the annotations and attributes under its
    /// annotation-host children.
    /// </summary>
    public IReadOnlyList<DecoratorShape> ReadHost(Node declNode)
    {
        List<DecoratorShape>? decorators = null;
        foreach (var child in declNode.NamedChildren)
        {
            // Only children whose kind the profile lists as an annotation host are searched;
            // anything else, even an annotation kind, is skipped at this level.
            if (!profile.AnnotationHostKinds.Contains(child.Type))
            {
                continue;
            }

            // A host child that is itself a sibling-decorator kind is read as one decorator.
            if (profile.SiblingDecoratorKinds.Contains(child.Type))
            {
                (decorators ??= []).Add(ReadOne(child));
                continue;
            }

            foreach (var grandChild in child.NamedChildren)
            {
                if (grandChild.Type == "attribute_group")
                {
                    // An attribute group carries its attributes one level down.
                    foreach (var attribute in grandChild.NamedChildren)
                    {
                        if (attribute.Type == "attribute")
                        {
                            (decorators ??= []).Add(ReadOne(attribute));
                        }
                    }

                    continue;
                }

                // Only these three kinds count at grandchild depth; other grandchildren are
                // ignored without descending further.
                switch (grandChild.Type)
                {
                    case "annotation" or "marker_annotation" or "attribute":
                        (decorators ??= []).Add(ReadOne(grandChild));
                        break;
                }
            }
        }

        // Languages that place decorators as siblings in front of the declaration:
        // the unbroken run of such siblings directly above it, in source order,
        // comes ahead of the attached ones.
        if (profile.SiblingDecoratorKinds.Count > 0)
        {
            List<DecoratorShape>? siblings = null;
            // The walk stops at the first named sibling that is not a decorator kind, so a comment
            // or statement between them ends the run.
            for (var sibling = declNode.PreviousNamedSibling;
                 sibling is not null && profile.SiblingDecoratorKinds.Contains(sibling.Type);
                 sibling = sibling.PreviousNamedSibling)
            {
                (siblings ??= []).Add(ReadOne(sibling));
            }

            if (siblings is not { Count: > 0 })
            {
                return decorators is { Count: > 0 }
                    ? decorators
                    : None;
            }

            // The walk collected nearest-first; reversing restores source order, for example @A @B
            // def f gives A then B.
            siblings.Reverse();
            // Sibling decorators come before attached ones because they appear earlier in the
            // source.
            decorators = decorators is null
                ? siblings
                : [.. siblings, .. decorators];
        }

        return decorators is { Count: > 0 }
            ? decorators
            : None;
    }

    /// <summary>
    /// One annotation or attribute row, host style. The name is the first
    /// identifier of the call-form child (or of the annotation itself); the
    /// argument list yields <c>CallArgs</c> (the string values) and
    /// <c>Arguments</c> (each argument's name, strings and class references).
    /// A raw <c>token_tree</c> argument list contributes only its string literals.
    /// </summary>
    private DecoratorShape ReadOne(Node ann)
    {
        // With no call-form child the annotation node itself stands in for the call, so the name
        // and argument searches below run on it.
        var call = ann.NamedChildren.FirstOrDefault(static c => c.Type is
            "call_expression"
            or "call"
            or "constructor_invocation"
            or "attribute") ?? ann;
        // The name search widens in three steps: direct identifier children of the call, then of
        // the annotation, then any identifier anywhere below the call.
        var nameNode = call.NamedChildren.FirstOrDefault(static c => NodeQuery.IdentifierKinds.Contains(c.Type))
            ?? ann.NamedChildren.FirstOrDefault(static c => NodeQuery.IdentifierKinds.Contains(c.Type))
            ?? NodeQuery.FindDescendant(call, NodeQuery.IdentifierKinds);
        var name = nameNode?.Text.Trim() ?? string.Empty;

        // Only the first argument-list child is read; a decorator without one reports its name
        // alone.
        var argList = call.NamedChildren.FirstOrDefault(static c => AttrArgListKinds.Contains(c.Type));
        if (argList is null)
        {
            return new(name, NoArgs);
        }

        // A token_tree holds raw tokens rather than parsed arguments; only its
        // string literals are kept.
        if (argList.Type is "token_tree")
        {
            var tokenStrings = new List<string>();
            foreach (var tn in NodeQuery.Descendants(argList, true))
            {
                switch (tn.Type)
                {
                    case "string_literal":
                    case "raw_string_literal":
                        tokenStrings.Add(NodeText.Content(tn));
                        break;
                }
            }

            return new(name, tokenStrings.Count > 0 ? tokenStrings : NoArgs);
        }

        var args = new List<DecoratorArg>();
        foreach (var child in argList.NamedChildren)
        {
            (string? argName, var value) = SplitArg(child);
            // A child that SplitArg cannot resolve to a value node is dropped, so Arguments may
            // hold fewer entries than the list has children.
            if (value is null)
            {
                continue;
            }

            var strings = new List<string>();
            var classes = new List<string>();
            CollectArgValue(value, strings, classes);
            args.Add(new(argName, strings, classes));
        }

        // CallArgs flattens the strings of every argument in order, keyword and positional alike,
        // for example ("a", Name = "b") gives a, b.
        var callStrings = args.SelectMany(static a => a.Strings).ToList();
        return new(name, callStrings.Count > 0 ? callStrings : NoArgs)
        {
            Arguments = args.Count > 0 ? args : [],
        };
    }

    /// <summary>
    /// Splits an argument-list child into its keyword name (null when positional)
    /// and its value node — nulls when the child has no named children.
    /// </summary>
    private static (string? Name, Node? Value) SplitArg(Node argChild) => argChild.Type switch
    {
        "argument" => ArgumentPair(argChild.NamedChildren.ToList()),
        "element_value_pair" => ElementValuePair(argChild.NamedChildren.ToList()),
        "value_argument" => ValueArgument(argChild.NamedChildren.ToList()),
        _ => (null, argChild),
    };

    private static (string? Name, Node? Value) ArgumentPair(List<Node> items) => items switch
    {
        [] => (null, null),
        [{ Type: "name" } name, _, ..] => (name.Text.Trim(), items[^1]),
        _ => (null, items[^1]),
    };

    private static (string? Name, Node? Value) ElementValuePair(List<Node> items) => items switch
    {
        { Count: < 2 } => (null, items.LastOrDefault()),
        _ => (items[0].Text.Trim(), items[^1]),
    };

    private static (string? Name, Node? Value) ValueArgument(List<Node> items) => items switch
    {
        [] => (null, null),
        [{ Type: "simple_identifier" } name, _, ..] => (name.Text.Trim(), items[^1]),
        _ => (null, items[^1]),
    };

    /// <summary>
    /// Reads one attribute argument value from its shape alone:
    /// <list type="bullet">
    /// <item><description>
    /// String literals and plain names are recorded into <paramref name="strings"/>.
    /// <c>FromForm(Name = "signInAs")</c> — a form-field name.
    /// </description></item>
    /// <item><description>
    /// A <c>X.class</c> argument or class literal records its qualifier into
    /// <paramref name="classes"/>, as does a parameterless arrow function whose
    /// body is a bare type name; an array records each initializer —
    /// <c>persistenceBeans = {Dao.class, Helper.class}</c> is declared wiring.
    /// </description></item>
    /// </list>
    /// </summary>
    private static void CollectArgValue(Node value, List<string> strings, List<string> classes)
    {
        switch (value.Type)
        {
            case "string" or "string_literal" or "encapsed_string":
                strings.Add(NodeText.Content(value));
                break;

            case "class_constant_access_expression":
                var cca = value.NamedChildren.ToList();
                switch (cca)
                {
                    // A trailing name "class" marks a class reference; the qualifier's last
                    // segment is recorded as a class, for example Foo::class gives Foo.
                    case [var qualifier, .., { Type: "name" } last] when last.Text.Trim() == "class":
                        classes.Add(QualifiedName.Tail(qualifier.Text));
                        break;
                    // A single-child access matches this arm as well, so its only child is taken
                    // as the selector.
                    case [_, .., var last]:
                        // Any other accessor: the final part is the selector.
                        strings.Add(QualifiedName.Tail(last.Text));
                        break;
                }

                break;

            case "class_literal":
                // The first named child gives the type; when there is none the literal's whole
                // text is used.
                classes.Add(QualifiedName.Tail(value.NamedChildren.FirstOrDefault()?.Text ?? value.Text));
                break;

            case "field_access" or "scoped_identifier" or "identifier" or "name":
                strings.Add(QualifiedName.Tail(value.Text));
                break;

            // Array forms recurse into each initializer, so the strings and classes from nested
            // elements are added in source order.
            case "array" or "array_initializer"
                or "array_creation_expression" or "array_element_initializer"
                or "element_value_array_initializer":
                foreach (var init in value.NamedChildren)
                {
                    CollectArgValue(init, strings, classes);
                }

                break;

            case "arrow_function":
                // Both a single parameter field and a non-empty parameter list count as
                // parameters; only a parameterless arrow with a bare type-name body records a
                // class.
                var hasParameters = value.GetChildForField("parameter") is not null
                    || value.GetChildForField("parameters")?.NamedChildren.Any() is true;
                var body = value.GetChildForField("body");
                if (!hasParameters && body is { Type: "identifier" or "type_identifier" })
                {
                    classes.Add(QualifiedName.Tail(body.Text));
                }

                break;
        }
    }

    /// <summary>
    /// The decorator names, each cut to the part after its last dot so
    /// FQN-qualified Java names (<c>jakarta.inject.Inject</c>) read like their
    /// bare forms, followed by the type's own annotations. With no decorators the
    /// type annotations are returned as they are.
    /// </summary>
    public static IReadOnlyList<string> MergeAnnotations(IReadOnlyList<DecoratorShape> decorators,
        List<string>? typeAnnotations)
    {
        // When there are no decorators the type annotations are returned unchanged, and this
        // return is null when typeAnnotations is null.
        if (decorators.Count == 0)
        {
            return typeAnnotations;
        }

        var merged = new List<string>();
        foreach (var decorator in decorators)
        {
            var lastDot = decorator.Name.LastIndexOf('.');
            var name = lastDot < 0 ? decorator.Name : decorator.Name[(lastDot + 1)..];
            // A name ending in a dot, or an empty name, leaves nothing after the cut and is
            // skipped.
            if (name.Length > 0)
            {
                merged.Add(name);
            }
        }

        if (typeAnnotations is not null)
        {
            merged.AddRange(typeAnnotations);
        }

        return merged;
    }
}
