using NorlaRix.Core.Models;

namespace NorlaRix.Core.Indexing.Markup;

/// <summary>
/// The small pieces every markup capture needs: turning a character offset into the 1-based line the
/// index's <c>CodeReferences</c> convention uses, and emitting one reference.
/// </summary>
public static class MarkupRefs
{
    /// <summary>A reference's <c>Snippet</c> is capped so a minified line cannot balloon the index.</summary>
    public const int SnippetCap = 200;

    /// <summary>The 1-based line <paramref name="index"/> falls on. An offset past the end is the last line.</summary>
    public static int LineAt(string text, int index)
    {
        // Lines count from 1, so offset 0 is line 1; each '\n' before the offset adds one.
        // Example: "a\nb", index 2 is line 2.
        var line = 1;
        // Bounding by text.Length lets an offset past the end land on the last line instead of
        // throwing; a negative offset gives line 1.
        for (var i = 0; i < index && i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                line++;
            }
        }

        return line;
    }

    /// <summary>
    /// Add one reference. No-ops on an empty name or once <paramref name="max"/> references are already
    /// held.
    /// </summary>
    public static void Add(List<SymbolReference> into, string name, string file, int line, string from, string snippet, int max = int.MaxValue)
    {
        // max counts everything already in the list, including entries from other captures, not
        // just this call's additions.
        if (string.IsNullOrEmpty(name) || into.Count >= max)
        {
            return;
        }

        // A line below 1 is clamped to 1 so the 1-based convention always holds.
        into.Add(new SymbolReference
        {
            TargetName = name,
            FilePath = file,
            Line = line < 1 ? 1 : line,
            FromSymbolFullName = from,
            Snippet = snippet.Length > SnippetCap ? snippet[..SnippetCap] : snippet,
        });
    }
}
