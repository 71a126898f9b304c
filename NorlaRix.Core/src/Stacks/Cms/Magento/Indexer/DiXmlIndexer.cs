/*
 * Turns a Magento di.xml into cross-class references, each keyed as "@fqcn:" plus the trimmed
 * class name. Because Extensions claims every .xml file, Index first filters by basename. It then
 * walks the root's direct <type> children for argument/item values and <plugin> declarations, and
 * finally every <preference> anywhere in the document. Any exception while parsing or walking
 * discards all references gathered so far and returns the same bare result as a non-di.xml file.
 */
using System.Xml;
using System.Xml.Linq;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Indexing.Markup;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Cms.Magento.Indexer;

/// <summary>Extracts class references from a Magento dependency-injection config (di.xml): &lt;preference for/type&gt;,
/// &lt;plugin type&gt;, &lt;type name&gt; and &lt;argument&gt;/&lt;item&gt; values that name a PHP class
/// (backslash-separated). Side-effect-free. Forms a module's dependency-injection graph.</summary>
public sealed class DiXmlIndexer : ILanguageIndexer
{
    public string Language => "MagentoDI";
    public IReadOnlyCollection<string> Extensions { get; } = [".xml"];

    public FileIndexResult Index(string filePath, string sourceText)
    {
        // Only a file named di.xml (any case) is read; other XML files get a result carrying just
        // path and language.
        if (!Path.GetFileName(filePath).Equals("di.xml", StringComparison.OrdinalIgnoreCase))
            return new FileIndexResult { FilePath = filePath, Language = Language };
        var refs = new List<SymbolReference>();
        try
        {
            var doc = XDocument.Parse(sourceText, LoadOptions.SetLineInfo);
            foreach (var type in Local(doc.Root, "type"))
            {
                var name = type.Attribute("name")?.Value;
                if (string.IsNullOrEmpty(name))
                    continue;
                var from = From(name);
                foreach (var el in type.Descendants())
                {
                    var local = el.Name.LocalName;
                    // Argument or item values that look like class names are referenced from the
                    // enclosing type; only elements without child elements are read, since
                    // el.Value concatenates descendant text.
                    if (local is "argument" or "item" && !el.HasElements && IsClassName(el.Value))
                        MarkupRefs.Add(refs, To(el.Value.Trim()), filePath, Line(el), from, el.Value.Trim());
                }

                // Plugins count only as direct children of <type>. The plugin class is recorded as
                // the source and the intercepted type as the target, the reverse of the argument
                // references above.
                foreach (var plugin in Local(type, "plugin"))
                {
                    var pt = plugin.Attribute("type")?.Value;
                    if (IsClassName(pt))
                        MarkupRefs.Add(refs, To(name), filePath, Line(plugin), From(pt!), plugin.ToString());
                }
            }

            // Preferences are gathered from the whole document, not just the root's children. The
            // implementing class (type) becomes the source and the replaced interface (for) the
            // target, and both must pass IsClassName.
            foreach (
                var pref in doc.Descendants()
                    .Where(e => e.Name.LocalName == "preference")
            )
            {
                var f = pref.Attribute("for")?.Value;
                var t = pref.Attribute("type")?.Value;
                if (IsClassName(f) && IsClassName(t))
                    MarkupRefs.Add(refs, To(f!), filePath, Line(pref), From(t!), pref.ToString());
            }
        }
        catch
        {
            return new FileIndexResult { FilePath = filePath, Language = Language };
        }
        return new FileIndexResult { FilePath = filePath, Language = Language, References = refs };
    }

    private static IEnumerable<XElement> Local(XElement? parent, string localName)
    {
        return parent?.Elements().Where(e => e.Name.LocalName == localName) ?? [];
    }

    /// <summary>
    /// Class-name test: the value must be non-empty, contain a backslash and be longer than one
    /// character after trimming. So "Foo\Bar" passes, while a lone "\" or a plain word such as
    /// "true" does not.
    /// </summary>
    private static bool IsClassName(string? s)
    {
        return s is { Length: > 0 } && s.Contains('\\') && s.Trim().Length > 1;
    }

    private static string To(string fqcn)
    {
        return "@fqcn:" + fqcn.Trim();
    }

    private static string From(string fqcn)
    {
        return "@fqcn:" + fqcn.Trim();
    }

    private static int Line(XElement e)
    {
        return e is IXmlLineInfo li && li.HasLineInfo() ? li.LineNumber : 1;
    }
}
