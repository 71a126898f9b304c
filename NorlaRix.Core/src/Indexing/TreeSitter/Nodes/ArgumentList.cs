using NorlaRix.Core.Models;
using TreeSitter;

namespace NorlaRix.Core.Indexing.TreeSitter.Nodes;

/// <summary>
/// The argument list of a call, read through the language profile: string arguments, flattened
/// argument segments, and the argument node itself for grammars without an `arguments` field.
/// </summary>
public sealed class ArgumentList
{
    private readonly TreeSitterLanguageProfile _profile;

    public ArgumentList(TreeSitterLanguageProfile profile)
    {
        _profile = profile;
    }

    /// <summary>The `arguments:` field, or -- for a grammar that carries none -- the nearest
    /// node of a declared argument kind within three levels of the call.</summary>
    public Node? Of(Node call)
    {
        var field = call.GetChildForField("arguments");
        if (field is not null)
            return field;
        return _profile.CallArgumentKinds.Count == 0 ? null : Find(call, depth: 3);
    }

    /// <summary>
    /// Searches at most `depth` levels below the node; a match is itself searched one level deeper
    /// so a wrapper of the same kind yields its inner argument node.
    /// </summary>
    private Node? Find(Node node, int depth)
    {
        foreach (var child in node.NamedChildren)
        {
            if (_profile.CallArgumentKinds.Contains(child.Type))
                return Find(child, depth: 1) ?? child;
            if (depth > 1 && child.NamedChildren.Count > 0 && Find(child, depth - 1) is { } found)
                return found;
        }
        return null;
    }

    /// <summary>Whether the selector has a direct child of a declared argument kind.</summary>
    public bool IsCallSelector(Node selector)
        => selector.NamedChildren.Any(c => _profile.CallArgumentKinds.Contains(c.Type));

    /// <summary>
    /// Returns an empty list when the profile declares no composition kinds or the call has no
    /// argument node; otherwise at most a little over `max` segments, since a single argument can
    /// push past the cap before the loop stops.
    /// </summary>
    public List<CallArgSegment> Segments(Node call, int max)
    {
        var segments = new List<CallArgSegment>();
        if (_profile.ArgumentCompositionKinds.Count == 0 || Of(call) is not { } argsNode)
            return segments;
        int argIndex = 0;
        foreach (var node in argsNode.NamedChildren)
        {
            // A chain rooted in a composition (a call on the result of a concatenation) is
            // flattened from that composition; the rest of the chain text is then folded into
            // the last segment.
            if (CompositionInside(node) is { } root)
            {
                // Remembers the count so Absorb only edits a segment this argument added, never
                // one from an earlier argument.
                var before = segments.Count;
                Flatten(root, argIndex, string.Empty, segments, max);
                Absorb(node, root, segments, before);
            }
            else
                Flatten(node, argIndex, string.Empty, segments, max);
            argIndex++;   // positional index in source order, blanks included
            if (segments.Count >= max) break;
        }
        return segments;
    }

    /// <summary>Whether the call's arguments hold a string node within three levels.</summary>
    public bool NamesLiteral(Node call)
    {
        if (_profile.ArgumentCompositionKinds.Count == 0 || Of(call) is not { } argsNode)
            return false;
        return HasString(argsNode, depth: 3);
    }

    /// <summary>
    /// Matches any node kind whose name contains "string", so template and interpreted string kinds
    /// count as well.
    /// </summary>
    private static bool HasString(Node node, int depth)
    {
        foreach (var child in node.NamedChildren)
        {
            if (child.Type.Contains("string"))
                return true;
            if (depth > 1 && HasString(child, depth - 1))
                return true;
        }
        return false;
    }

    /// <summary>The composition node itself, or the composition a call chain roots in, or null
    /// when the chain roots in a plain callee.</summary>
    private Node? CompositionInside(Node node)
    {
        if (_profile.ArgumentCompositionKinds.Contains(node.Type))
            return node;
        var callee = node.GetChildForField("function");
        // Peel declared pass-through layers -- a generic application of the wrapper -- so
        // queryEdges<T>(Q.A).sort(Q.B) gates on queryEdges exactly like queryEdges(Q.A).sort(Q.B).
        for (var hops = 0; hops < 4 && callee is not null && _profile.GenericCalleeKinds.Contains(callee.Type); hops++)
            callee = callee.GetChildForField("function");
        return callee is not null && _profile.ArgumentCompositionKinds.Contains(callee.Type) ? callee : null;
    }

    /// <summary>Appends the argument's text after the composition to the last segment added for
    /// it, which then no longer counts as a literal.</summary>
    private static void Absorb(Node argument, Node composition, List<CallArgSegment> into, int before)
    {
        // A bare composition has no trailing chain, and an argument that added no segment has
        // nothing to extend.
        if (ReferenceEquals(argument, composition) || into.Count <= before)
            return;
        var whole = argument.Text;
        var inner = composition.Text;
        // The trailing text is taken only when the argument's text begins with the composition's
        // text; otherwise nothing is folded.
        if (whole.Length <= inner.Length || !whole.StartsWith(inner, StringComparison.Ordinal))
            return;
        var rest = whole[inner.Length..].Trim();
        if (rest.Length == 0)
            return;
        var last = into[^1];
        into[^1] = last with { Text = last.Text + rest, IsLiteral = false };
    }

    /// <summary>
    /// A binary composition is split left then right, so segments keep source order; the right side
    /// records the operator joining it to what came before, and the leftmost keeps the caller's
    /// `joinedBy`.
    /// </summary>
    private void Flatten(Node node, int argIndex, string joinedBy, List<CallArgSegment> into, int max)
    {
        if (into.Count >= max)
            return;
        if (_profile.ArgumentCompositionKinds.Contains(node.Type)
            && node.GetChildForField("left") is { } left
            && node.GetChildForField("right") is { } right)
        {
            // A missing operator field gives an empty join rather than null.
            var op = node.GetChildForField("operator")?.Text.Trim() ?? string.Empty;
            Flatten(left, argIndex, joinedBy, into, max);
            Flatten(right, argIndex, op, into, max);
            return;
        }

        bool isLiteral = node.Type.Contains("string");
        // Literal segments lose their quotes; other segments keep their raw source text.
        into.Add(new CallArgSegment(argIndex, isLiteral ? NodeText.Unquoted(node) : node.Text.Trim(), isLiteral, joinedBy));
    }

    /// <summary>Up to `max` string-literal arguments, in order.</summary>
    public List<string> Strings(Node call, int max)
    {
        var result = new List<string>(max);
        if (Of(call) is not { } argsNode)
            return result;
        foreach (var argument in argsNode.NamedChildren)
        {
            // A string argument arrives either as a string node or wrapped in one (an argument
            // node, a keyword argument).
            var literal = argument.Type.Contains("string")
                ? argument
                : argument.NamedChildren.FirstOrDefault(x => x.Type.Contains("string"));
            if (literal is not null)
            {
                result.Add(NodeText.Unquoted(literal));
                if (result.Count >= max) break;
            }
        }
        return result;
    }

    /// <summary>The first string argument anywhere in the call (route names are not always first).</summary>
    public static string? FirstString(Node call)
    {
        // Reads only the `arguments` field, unlike Of, so grammars without that field always give
        // null here.
        if (call.GetChildForField("arguments") is not { } argsNode)
            return null;
        foreach (var child in argsNode.NamedChildren)
        {
            var literal = child.Type.Contains("string") ? child
                : child.NamedChildren.FirstOrDefault(x => x.Type.Contains("string"));
            if (literal is not null)
                return NodeText.Unquoted(literal);
        }
        return null;
    }
}
