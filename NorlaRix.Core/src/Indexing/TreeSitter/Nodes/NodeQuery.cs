using TreeSitter;

namespace NorlaRix.Core.Indexing.TreeSitter.Nodes;

/// <summary>Generic queries over syntax nodes, decoupled from any grammar.</summary>
public static class NodeQuery
{
    public static readonly IReadOnlySet<string> IdentifierKinds = new HashSet<string>
    {
        "identifier", "type_identifier", "name", "scoped_identifier", "qualified_name"
    };

    /// <summary>Pre-order descendants. Named children only: punctuation and keywords carry no
    /// information for indexing.</summary>
    public static IEnumerable<Node> Descendants(this Node node, bool includeSelf = false)
    {
        if (includeSelf) yield return node;
        foreach (var child in node.NamedChildren)
        {
            yield return child;
            // Recursion yields each child before its subtree, giving pre-order; deep trees nest
            // one iterator per level.
            foreach (var d in Descendants(child)) yield return d;
        }
    }

    /// <summary>First descendant (inclusive) whose kind is in the set.</summary>
    public static Node? FindDescendant(Node node, IReadOnlySet<string> kinds)
    {
        foreach (var d in Descendants(node, includeSelf: true))
            if (kinds.Contains(d.Type)) return d;
        return null;
    }

    /// <summary>Text of the first identifier-ish direct child, else null.</summary>
    public static string? First(Node node)
    {
        foreach (var child in node.NamedChildren)
        {
            var t = child.Type;
            if (t.Contains("identifier") || t == "name")
                return child.Text;
        }
        return null;
    }

    /// <summary>`re_execute_formularange_for_filter_c` -> `re_execute_formularange_for_filter_c`;
    /// `Html.Raw` -> `Raw`. Dotted receivers matter: the tail is the member name.</summary>
    public static string? Rightmost(Node node)
    {
        var type = node.Type;
        // Scoped identifiers are not returned whole, so `A::B` resolves to its last part.
        if (type.Contains("identifier") && !type.Contains("scoped"))
            return node.Text;
        // Walk children right-to-left for the deepest rightmost name (e.g. `this.svc`, `a.b.c`).
        var children = node.NamedChildren;
        for (int i = children.Count - 1; i >= 0; i--)
        {
            var r = Rightmost(children[i]);
            if (!string.IsNullOrEmpty(r)) return r;
        }
        // Falls back to the node's own text when no child yields a name, so the result is null
        // only if the node's text is.
        return node.Text;
    }

    public static bool IsIdentifierText(string text)
        => !string.IsNullOrEmpty(text) && (char.IsLetter(text[0]) || text[0] == '_') &&
           text.All(c => char.IsLetterOrDigit(c) || c == '_');

    public static bool IsAccess(Node n)
        => n.Type.Contains("member", StringComparison.Ordinal)
        || n.Type.Contains("attribute", StringComparison.Ordinal)
        || n.Type.Contains("field", StringComparison.Ordinal)
        || n.Type.Contains("scoped", StringComparison.Ordinal);

    public static bool IsCall(Node n)
        => n.Type.Contains("call", StringComparison.Ordinal)
        || n.Type.Contains("invocation", StringComparison.Ordinal);
}
