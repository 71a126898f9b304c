using System.Linq;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// Lexical handling for source code, shared by anything that mines declared APIs out of source.
/// Comments are blanked to whitespace so that the text left behind is code and not prose. String
/// literals are skipped, so that comment markers inside them are not read as comments. Python
/// triple-quoted strings are the exception: they are blanked.
///
/// The language is taken from the FILE's extension, not from the block.
/// </summary>
internal static class SourceText
{
    /// <summary>Blank out comments for the language implied by <paramref name="extension"/>.
    /// Replaces them with whitespace, so every other character keeps its exact position.</summary>
    public static string StripCode(string src, string extension)
    {
        if (string.IsNullOrEmpty(src)) return src;
        // A null extension is treated as empty, and any extension not listed returns the text
        // unchanged.
        return (extension ?? string.Empty).ToLowerInvariant() switch
        {
            ".cs" => Strip(src, hash: false, backtick: false, verbatim: true),   // C#: 'x' is a char literal
            ".kt" or ".java" or ".kts" or ".scala" or ".groovy" or ".gradle" => Strip(src),
            ".js" or ".ts" or ".jsx" or ".mjs" or ".mts" or ".cjs" or ".cts" or ".tsx" or ".vue" or ".svelte" => Strip(src, backtick: true),
            ".php" => Strip(src, hash: true),
            ".py" or ".pyi" => StripPython(src),
            _ => src,
        };
    }

    /// <summary>Blank a Python token by token. Strings here can carry ''' or """ delimiters, which the
    /// generic stripper's single quote skip mishandles: the THIRD ' of an opening ''' is read as the
    /// start of a second, unterminated single quoted string that runs on to the next ' anywhere later,
    /// even the apostrophe in a comment. That eats the real code between. This walker does no string
    /// scan from inside a string, so the delimiters are one token each and the damage stays bounded.</summary>
    public static string StripPython(string src)
    {
        if (string.IsNullOrEmpty(src)) return src;
        var result = src.ToCharArray();
        int n = result.Length;
        int i = 0;
        while (i < n)
        {
            char c = result[i];
            // Comments are tested before quotes, so an apostrophe inside a comment is blanked
            // rather than read as the start of a string.
            if (c == '#') { i = BlankLine(result, n, i); continue; }
            // Only three identical quotes open a triple string. An empty "" followed by anything
            // else falls through to the ordinary skip, which returns just past the second quote.
            if ((c == '"' || c == '\'') && i + 2 < n && result[i + 1] == c && result[i + 2] == c)
            {
                i = BlankTriple(result, n, i, c);
                continue;
            }
            if (c == '"' || c == '\'') { i = SkipString(result, n, i, c, isVerbatim: false); continue; }
            i++;
        }
        return new string(result);
    }

    /// <summary>Blank from the opening quote of a ''' or """ string through the closing three quotes,
    /// keeping newlines so the line count holds.</summary>
    private static int BlankTriple(char[] a, int n, int start, char q)
    {
        // The scan starts past the three opening quotes, and neither delimiter is blanked; only
        // the content between them becomes spaces. An unterminated triple string blanks to the end
        // of the text.
        for (int i = start + 3; i < n; i++)
        {
            if (a[i] == q && i + 2 < n && a[i + 1] == q && a[i + 2] == q) return i + 3;
            if (a[i] != '\n') a[i] = ' ';
        }
        return n;
    }

    /// <summary>Turn comments into whitespace and skip over literals, one pass.</summary>
    /// <param name="hash">Strip <c>#</c> comments. Off for JS/TS/Kotlin, where <c>#</c> is not one.</param>
    /// <param name="backtick">Skip template literals. Off for Kotlin, where backtick escapes a name.</param>
    /// <param name="verbatim">Honor C# verbatim strings <c>@"..."</c>.</param>
    public static string Strip(string src, bool hash = false, bool backtick = false, bool verbatim = false)
    {
        if (string.IsNullOrEmpty(src)) return src;

        var result = src.ToCharArray();
        int n = result.Length;
        int i = 0;
        while (i < n)
        {
            switch (result[i])
            {
                case '"':
                    // A verbatim string is where a doubled quote escapes the quote. Without that rule
                    // the scanner stops dead at the first inner "" and the whole declaration after it
                    // goes undetected. (`""` empty normal literals are common too.)
                    i = SkipString(result, n, i, '"', verbatim && i > 0 && result[i - 1] == '@');
                    break;
                case '\'':
                    i = SkipString(result, n, i, '\'', false);
                    break;
                case '`':
                    if (backtick) i = SkipString(result, n, i, '`', false);
                    else i++;
                    break;
                case '/':
                    if (i + 1 < n && result[i + 1] == '/') { i = BlankLine(result, n, i); break; }
                    if (i + 1 < n && result[i + 1] == '*') { i = BlankBlock(result, n, i); break; }
                    i++;
                    break;
                // Without the guard, # falls to the default branch and is stepped over like any
                // other character.
                case '#' when hash:
                    i = BlankLine(result, n, i);
                    break;
                default:
                    i++;
                    break;
            }
        }
        return new string(result);
    }

    /// <summary>Skip a string literal, returning the index just past its end. A quote with no
    /// counterpart on the line is an apostrophe in prose, not the start of a literal.</summary>
    private static int SkipString(char[] a, int n, int start, char quote, bool isVerbatim)
    {
        int i = start + 1;
        while (i < n)
        {
            char c = a[i];
            if (isVerbatim)
            {
                if (c == quote)
                {
                    // A doubled quote such as @"a""b" stays inside the literal. Verbatim strings
                    // have no newline rule and can run across lines.
                    if (i + 1 < n && a[i + 1] == quote) { i += 2; continue; }   // escaped, keep going
                    return i + 1;
                }
                i++;
            }
            else
            {
                // A backslash always consumes the next character, so \" or \' never closes the
                // literal.
                if (c == '\\') { i += 2; continue; }
                if (c == quote) return i + 1;
                // The newline index is returned, not passed, so scanning resumes on that line
                // break. Template literals are exempt because they may span lines.
                if (c == '\n' && quote != '`') return i;   // an apostrophe, not a literal
                i++;
            }
        }
        // A literal with no closing quote consumes the rest of the text unchanged.
        return n;
    }

    /// <summary>Blank from <paramref name="start"/> to the end of the line, returning the index of the
    /// newline (left untouched so the line count holds).</summary>
    private static int BlankLine(char[] a, int n, int start)
    {
        int i = start;
        // The newline is left in place so the caller resumes on it and line numbers match the
        // source.
        while (i < n && a[i] != '\n') { a[i] = ' '; i++; }
        return i;
    }

    /// <summary>Blank a block comment, keeping newlines so the line count holds.</summary>
    private static int BlankBlock(char[] a, int n, int start)
    {
        for (int i = start; i < n; i++)
        {
            if (a[i] == '*' && i + 1 < n && a[i + 1] == '/')
            {
                a[i] = ' '; a[i + 1] = ' ';
                return i + 2;
            }
            if (a[i] != '\n') a[i] = ' ';
        }
        return n;
    }
}
