namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// Reading CAPPED context around a symbol, for the read-only inline viewers.
/// The index still stores only location; this is read at view time, and the
/// line cap is exposed so the UI can say, honestly, that a longer body was
/// TRUNCATED — never silently partial.
/// </summary>
public static class SourcePreview
{
    /// <summary>Lines returned for a symbol's body.</summary>
    public const int SymbolMaxLines = 200;

    /// <summary>Lines returned for a whole file preview.</summary>
    public const int FileMaxLines = 20000;

    public static string ReadSnippet(
        string filePath, int startLine, int endLine, int maxLines = SymbolMaxLines)
        => Read(filePath, startLine, endLine, maxLines).Text;

    /// <summary>
    /// Read a region. Snippets carry their real start line so line numbers stay
    /// ACCURATE (showing "120" as "0" is worse than showing nothing).
    /// </summary>
    public static SourceSnippet Read(
        string filePath, int startLine, int endLine, int maxLines = SymbolMaxLines)
    {
        try
        {
            var all = System.IO.File.ReadAllLines(filePath);
            // An empty file makes the minimum exceed the maximum, so Clamp throws and the catch
            // answers.
            var start = Math.Clamp(startLine, 1, all.Length);
            // With no usable end, the region runs 40 lines past start. The range is inclusive:
            // startLine 120, endLine 500 and cap 200 end at 320, which is 201 lines.
            var end = Math.Clamp(
                Math.Min(endLine > startLine ? endLine : startLine + 40, startLine + maxLines),
                start, all.Length);

            var sb = new System.Text.StringBuilder();
            // Lines are 1-based, but the array is 0-based.
            for (int i = start; i <= end; i++) { sb.AppendLine(all[i - 1]); }
            // TrimEnd drops the final AppendLine break and any trailing blank lines.
            return new SourceSnippet(sb.ToString().TrimEnd('\r', '\n'), start, Math.Max(0, end - start + 1));
        }
        catch (Exception ex)
        {
            return new SourceSnippet($"(could not read source: {ex.Message})", 1, 0);
        }
    }
}

/// <summary>Text plus the real line it starts on and how many lines it holds.</summary>
public sealed record SourceSnippet(string Text, int StartLine, int Lines);
