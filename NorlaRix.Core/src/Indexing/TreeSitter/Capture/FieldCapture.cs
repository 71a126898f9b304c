using NorlaRix.Core.Indexing.Shared;
using NorlaRix.Core.Indexing.TreeSitter.Nodes;
using NorlaRix.Core.Models;
using global::TreeSitter;

namespace NorlaRix.Core.Indexing.TreeSitter.Capture;

/// <summary>
/// Field declarations within a node — the injection-link feed.
/// Descends through wrapper nodes but, below the root, never into boundary
/// declarations such as types and functions.
/// </summary>
internal sealed class FieldCapture(TreeSitterLanguageProfile profile, DecoratorCapture decorators)
{
    private static readonly HashSet<string> TypeNodeKinds = new(StringComparer.Ordinal)
    {
        "user_type", "nullable_type", "function_type", "type_identifier", "generic_type",
    };

    public void ScanFields(Node node, List<FieldShape> fields, bool isRoot)
    {
        foreach (var child in node.NamedChildren)
        {
            var type = child.Type;
            if (profile.FieldKinds.Contains(type))
            {
                Extract(child, fields);
                continue;
            }

            // The root is always descended even when it is a boundary kind, so scanning a class
            // node reaches its own body.
            if (isRoot || !IsScanBoundary(type))
            {
                // A field node is extracted and not descended into, so fields nested inside a
                // field's initializer are never reported.
                ScanFields(child, fields, false);
            }
        }
    }

    /// <summary>
    /// A declaration kind the field scan does not descend into below the root.
    /// </summary>
    private bool IsScanBoundary(string kind) =>
        profile.Declarations.TryGetValue(kind, out var symbolKind)
        && symbolKind is (>= SymbolKind.Class and <= SymbolKind.EnumMember) or SymbolKind.Function;

    public void Extract(Node fieldNode, List<FieldShape> fields)
    {
        var typeField = profile.FieldTypeFields.GetValueOrDefault(fieldNode.Type, "type");
        // The profile's type field is tried first, with "type" as the default; when it gives
        // nothing, the first child of a known type kind is used instead.
        var rawType = CleanType(fieldNode.GetChildForField(typeField)?.Text) ?? CleanType(TypeChild(fieldNode)?.Text);
        // Tree-sitter rows are zero-based, so Line is one-based; every declarator of a field
        // shares the field's line.
        var line = fieldNode.StartPosition.Row + 1;
        var decs = profile.CaptureHostDecoratorArgs
            ? decorators.ReadHost(fieldNode) : DecoratorCapture.None;
        // Multi-declarator fields share one type and one decorator list, and they never record an
        // initializing call.
        if (profile.MultiDeclaratorFieldKinds.Contains(fieldNode.Type))
        {
            // `private Foo a, b;` declares one field PER declarator, each with its
            // own name.
            foreach (var declarator in fieldNode.NamedChildren)
            {
                if (declarator.Type != profile.DeclaratorKind)
                {
                    continue;
                }

                var declaratorName = NameOf(declarator);
                if (string.IsNullOrEmpty(declaratorName))
                {
                    // A declarator without a readable name is skipped and does not stop the others
                    // from being read.
                    continue;
                }

                fields.Add(new()
                {
                    Name = declaratorName, RawType = rawType, Line = line, Decorators = decs,
                });
            }

            return;
        }

        var name = NameOf(fieldNode);
        if (!string.IsNullOrEmpty(name))
        {
            var (assignedCall, callArgs) = ReadAssignedCall(fieldNode);
            fields.Add(new()
            {
                Name = name, RawType = rawType, Line = line, AssignedCall = assignedCall, CallArgs = callArgs,
                Decorators = decs,
            });
        }
    }

    /// <summary>
    /// The first named child whose kind is a known type node — the fallback
    /// when the profile's type field yields nothing.
    /// </summary>
    private static Node? TypeChild(Node fieldNode) =>
        fieldNode.NamedChildren.FirstOrDefault(c => TypeNodeKinds.Contains(c.Type));

    public string? NameOf(Node node)
    {
        // A profile may nest the name behind a variable-name node (PHP's `$name`);
        // its leading sigils are dropped.
        if (profile.VariableNameKinds.Count > 0)
        {
            var variableName = NodeQuery.FindDescendant(node, profile.VariableNameKinds);
            if (variableName is not null)
            {
                // An identifier-like child is preferred; otherwise the whole variable-name text is
                // used, and leading $ and @ are stripped, for example $name gives name.
                return (variableName.NamedChildren.FirstOrDefault(
                        c => c.Type.EndsWith("identifier", StringComparison.Ordinal))?.Text
                    ?? variableName.Text)
                    .TrimStart('$', '@');
            }
        }

        return node.GetChildForField("name")?.Text ?? NodeQuery.First(node);
    }

    public static string? CleanType(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var text = raw.Trim();
        // Type annotations written with a colon, such as ": Foo", drop the colon, so the text is
        // Foo; a bare colon becomes null.
        if (text.StartsWith(':'))
        {
            text = text[1..].Trim();
        }

        return text.Length > 0 ? text : null;
    }

    /// <summary>
    /// The call a field is initialized with: its callee text and its positional
    /// arguments (string arguments by their content), keyword arguments skipped.
    /// Returns no callee when the initializer is not a call.
    /// </summary>
    private static (string? assignedCall, IReadOnlyList<string> args) ReadAssignedCall(Node fieldNode)
    {
        // The "right" field is tried before "value", so that one lookup covers grammars that use
        // either name.
        var value = fieldNode.GetChildForField("right") ?? fieldNode.GetChildForField("value");
        if (value is not { Type: "call" })
        {
            return (null, DecoratorCapture.NoArgs);
        }

        var calleeStr = value.GetChildForField("function")?.Text?.Trim();
        if (string.IsNullOrEmpty(calleeStr))
        {
            return (null, DecoratorCapture.NoArgs);
        }

        var args = new List<string>();
        var argsNode = value.GetChildForField("arguments");
        if (argsNode is not null)
        {
            foreach (var arg in argsNode.NamedChildren)
            {
                if (arg.Type != "keyword_argument")
                {
                    // Keyword arguments are skipped, so indexes count only positional arguments;
                    // string nodes keep their content and any other argument keeps its trimmed
                    // source text.
                    args.Add(arg.Type == "string" ? NodeText.Content(arg) : arg.Text.Trim());
                }
            }
        }

        return (calleeStr, args.Count > 0 ? args : DecoratorCapture.NoArgs);
    }
}
