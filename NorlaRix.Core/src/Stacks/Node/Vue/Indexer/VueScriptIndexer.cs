using System.Text.RegularExpressions;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Indexing.TreeSitter;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Node.Vue.Indexer;

/// <summary>
/// Indexes the <c>&lt;script&gt;</c> section of a <c>.vue</c> SFC with the
/// TypeScript grammar, blanking every other byte to a space (newlines kept). This
/// gives <em>exact</em> SFC script symbols (and their references) with no
/// new grammar and — because offsets and line numbers are unchanged — no shift to
/// any reference extracted from the template.
/// </summary>
/// <remarks>
/// <c>&lt;script setup&gt;</c> and classic <c>&lt;script&gt;</c> need no
/// distinction: both are valid TypeScript at the top level.
/// </remarks>
public sealed class VueScriptIndexer : ILanguageIndexer, IDisposable
{
    private readonly TreeSitterIndexer _ts = new(TreeSitterProfiles.TypeScript);

    public IReadOnlyCollection<string> Extensions { get; } = [".vue"];
    public string Language => "Vue";

    public FileIndexResult Index(string filePath, string sourceText)
    {
        // Returns null when there is no script block.
        string? region = IsolateScript(sourceText);
        if (region is null)
        {
            // No script block (template-only/functional SFC) - script quality is
            // N/A, never penalized. The template is indexed by VueTemplateIndexer.
            return new FileIndexResult { FilePath = filePath, Language = Language };
        }
        // The TypeScript grammar parses the blanked copy, so its offsets and lines match the
        // original SFC.
        var inner = _ts.Index(filePath, region);
        return new FileIndexResult
        {
            FilePath = filePath,
            Language = Language,
            Symbols = inner.Symbols,
            References = inner.References,
            Types = inner.Types,
        };
    }

    // Keeps only the <script> bodies; everything else becomes spaces (newlines kept),
    // so offsets and line numbers stay those of the SFC. No script block returns null.
    private static string? IsolateScript(string source)
    {
        var matches = ScriptBlock.Matches(source);
        if (matches.Count == 0) return null;
        var sb = new char[source.Length];
        // CR and LF are kept and everything else turns into a space, so CRLF files keep both their
        // line count and their character offsets.
        for (int i = 0; i < source.Length; i++) sb[i] = source[i] == '\n' || source[i] == '\r' ? source[i] : ' ';
        foreach (Match m in matches)
        {
            var body = m.Groups["body"];
            // Only the bodies are copied back; the script tags and their attributes stay blank.
            // Several script blocks (setup plus classic) all remain.
            for (int i = body.Index; i < body.Index + body.Length; i++) sb[i] = source[i];
        }
        return new string(sb);
    }

    public void Dispose() => _ts.Dispose();

    // Singleline lets '.' span newlines and yields the precise body group; first
    // closing tag wins (lazy). <script must not be a glued open tag.
    private static readonly Regex ScriptBlock = new(@"<script\b[^>]*>(?<body>.*?)</script>",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);
}
