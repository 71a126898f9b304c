using TreeSitter;

namespace NorlaRix.Core.Indexing.TreeSitter.Nodes;

public static class NodeText
{
    /// <summary>Unquoted content of a string/path node.</summary>
    public static string Content(Node node)
    {
        // Prefer a content child to avoid quotes.
        var content = node.NamedChildren.FirstOrDefault(c =>
            c.Type is "string_content" or "string_fragment");
        return content?.Text ?? StripQuotes(node.Text);
    }

    /// <summary>
    /// For `r"abc"` the leading `r` is skipped, giving `abc`; a bare word starting with one of
    /// these letters loses them too, as in `bar` giving `ar`.
    /// </summary>
    public static string StripQuotes(string s)
    {
        // Skip leading string-prefix letters (r, b, f, u in either case), then trim the quotes.
        var trimmed = s.Trim();
        int i = 0;
        while (i < trimmed.Length && "rbfuRBFU".IndexOf(trimmed[i]) >= 0) i++;
        return trimmed[i..].Trim('"', '\'');
    }

    /// <summary>The node's text with surrounding quote and backtick characters trimmed, then
    /// whitespace.</summary>
    public static string Unquoted(Node node)
        => node.Text.Trim('"', '\'', '`').Trim();
}
