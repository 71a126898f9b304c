using System.Text.RegularExpressions;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Indexing.Markup;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Node.Vue.Indexer;

/// <summary>
/// Language indexer for the <c>&lt;template&gt;</c> section of a <c>.vue</c> SFC.
/// A template has no import model, and kebab-case component tags classify as HTML.
/// Emits references only: component tags, event and directive handlers, and
/// mustache interpolations.
/// </summary>
public sealed partial class VueTemplateIndexer : ILanguageIndexer
{
    public IReadOnlyCollection<string> Extensions { get; } = [".vue"];
    public string Language => "Vue";

    /// <summary>
    /// Group 1 holds "/" on a self-closed tag, which has no body.
    /// </summary>
    [GeneratedRegex(@"<template\b[^>]*?(/?)>", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex TemplateOpen();

    // Top-level template blocks: a nested "<template>" raises the depth unless it is
    // self-closed, and the matching close is a DEPTH-aware "</template>" so nested
    // blocks don't truncate the outer body.
    private static IEnumerable<(int Start, string Body)> TemplateBlocks(string source)
    {
        int i = 0;
        while (i < source.Length)
        {
            var open = TemplateOpen().Match(source, i);
            if (!open.Success) yield break;
            if (open.Groups[1].Value == "/") { i = open.Index + open.Length; continue; }  // self-closed, no body
            // Depth starts at 1 for the outer tag; each nested open tag that is not self-closed
            // adds one, and each close removes one.
            int bodyStart = open.Index + open.Length, depth = 1, p = bodyStart, closedAt = -1;
            while (p < source.Length && depth > 0)
            {
                int close = source.IndexOf("</template>", p, StringComparison.OrdinalIgnoreCase);
                // With no closing tag left the loop stops, and closedAt stays -1.
                if (close < 0) break;
                var inner = TemplateOpen().Match(source, p);
                if (inner.Success && inner.Index < close)
                { if (inner.Groups[1].Value != "/") depth++; p = inner.Index + inner.Length; }  // nested open tag
                else { depth--; p = close + "</template>".Length; if (depth == 0) closedAt = close; }
            }
            // An unclosed block runs to the end of the file and ends the walk.
            yield return (bodyStart, closedAt < 0 ? source[bodyStart..] : source[bodyStart..closedAt]);
            if (closedAt < 0) yield break;
            i = p;
        }
    }

    // PascalCase and kebab-case components; kebab-case tags are reported in PascalCase.
    [GeneratedRegex(@"<([A-Z][A-Za-z0-9]*|[a-z][a-z0-9]*-[a-z0-9-]*)\b", RegexOptions.Compiled)]
    private static partial Regex ComponentTag();

    // Event/directive handler text, then its first identifier (the method called).
    [GeneratedRegex(@"(?:@|v-on:)([\w-]+(?:\.[\w-]+)*)\s*=\s*""([^""]*)""", RegexOptions.Compiled)]
    private static partial Regex EventBinding();
    [GeneratedRegex(@"(?:v-model|v-if|v-else-if|v-show|v-for)(?:\.[\w-]+)*\s*=\s*""([^""]*)""", RegexOptions.Compiled)]
    private static partial Regex DirectiveBinding();

    [GeneratedRegex(@"\{\{\s*([A-Za-z_$][\w$]*)", RegexOptions.Compiled)]
    private static partial Regex Mustache();

    // A component's declared `name` option, if any.
    [GeneratedRegex(@"\bname\s*:\s*['""]([A-Za-z0-9_]+)['""]", RegexOptions.Compiled)]
    private static partial Regex ComponentName();

    private static bool IsBuiltIn(string tag) => MarkupCatalog.BuiltInComponents.Contains(tag);

    public FileIndexResult Index(string filePath, string sourceText)
    {
        var references = new List<SymbolReference>();
        try
        {
            string enclosing;
            var name = ComponentName().Match(sourceText);
            // A `name:` option anywhere in the file wins over the file name; the first match is
            // used, and it may come from the script.
            enclosing = name.Success ? name.Groups[1].Value : Path.GetFileNameWithoutExtension(filePath);

            var blocks = new List<(int Line, string Body)>();
            foreach (var (start, body) in TemplateBlocks(sourceText))
                blocks.Add((MarkupRefs.LineAt(sourceText, start), body));

            foreach (var (blockLine, body) in blocks)
            {
                foreach (Match m in ComponentTag().Matches(body))
                {
                    var tag = m.Groups[1].Value;
                    if (IsBuiltIn(tag)) continue;
                    // kebab-case components are hyphenated (never builtins); PascalCase
                    // must be declared in MarkupCatalog.BuiltInComponents to be exempt.
                    if (tag.Contains('-') || (tag.Length > 0 && char.IsUpper(tag[0]) && !IsBuiltIn(tag)))
                        MarkupRefs.Add(references, ToPascal(tag), filePath,
                            blockLine + MarkupRefs.LineAt(body, m.Index) - 1, enclosing, "<" + tag + ">");
                }
                foreach (Match m in EventBinding().Matches(body))
                    MarkupRefs.Add(references, FirstIdent(m.Groups[2].Value), filePath,
                        blockLine + MarkupRefs.LineAt(body, m.Index) - 1, enclosing, m.Value);
                foreach (Match m in DirectiveBinding().Matches(body))
                {
                    var expr = m.Groups[1].Value;
                    if (m.Value.StartsWith("v-for", StringComparison.Ordinal))
                    {
                        // Reference the iterated collection, not the loop alias.
                        var loop = Regex.Match(expr, @"\s(?:in|of)\s+(.*)$", RegexOptions.Singleline);
                        if (loop.Success) expr = loop.Groups[1].Value;
                    }
                    MarkupRefs.Add(references, FirstIdent(expr), filePath,
                        blockLine + MarkupRefs.LineAt(body, m.Index) - 1, enclosing, m.Value);
                }
                foreach (Match m in Mustache().Matches(body))
                    MarkupRefs.Add(references, m.Groups[1].Value, filePath,
                        blockLine + MarkupRefs.LineAt(body, m.Index) - 1, enclosing, m.Value);
            }
        }
        catch // malformed markup is skipped, never crashes the indexer
        {
            return new FileIndexResult { FilePath = filePath, Language = Language };
        }
        return new FileIndexResult { FilePath = filePath, Language = Language, References = references };
    }

    private static string ToPascal(string tag)
    {
        if (!tag.Contains('-')) return tag;
        // e.g. "user-card" gives "UserCard"; empty parts from doubled hyphens are dropped before
        // p[0] is read.
        return string.Concat(tag.Split('-', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
    }
    private static string FirstIdent(string expr)
    {
        var m = Regex.Match(expr, @"[A-Za-z_$][\w$]*");
        // Yields an empty string for handler text with no identifier, such as a literal.
        return m.Success ? m.Value : string.Empty;
    }
}
