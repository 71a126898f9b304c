using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Indexing;
using NorlaRix.Core.Indexing.Markup;
using NorlaRix.Core.Models;
using System.Xml;
using System.Xml.Linq;

namespace NorlaRix.Core.Stacks.Java.Desktop.Indexer;

/// <summary>
/// Indexes JavaFX FXML files (<c>*.fxml</c>) and links a view to its Java code:
/// <list type="bullet">
/// <item><c>fx:controller="…"</c> emits a <c>"@codebehind:" + ControllerClass</c>
/// reference.</item>
/// <item>event handlers (<c>onAction="#method"</c>) and <c>fx:id</c> values emit
/// references to the named controller members.</item>
/// <item>custom component tags (element names declared by a <c>&lt;?import …?&gt;</c>
/// processing instruction) emit references to the component class.</item>
/// </list>
/// </summary>
public sealed class FxmlIndexer : ILanguageIndexer
{
    // URI / JVM FQN strings never start with '@', so this can't collide.
    private const string CodeBehindRefPrefix = "@codebehind:";

    public IReadOnlyCollection<string> Extensions { get; } = [".fxml"];
    public string Language => "FXML";

    public FileIndexResult Index(string filePath, string sourceText)
    {
        var refs = new List<SymbolReference>();
        try
        {
            // LoadOptions.SetLineInfo keeps each element's source line so a found
            // snippet can be cut from the right place.
            var doc = XDocument.Parse(sourceText, LoadOptions.SetLineInfo);
            var root = doc.Root;

            // Null when there is no root or no fx:controller attribute in the FXML namespace.
            var controller = FxAttr(root, "controller");
            // Owner key of the markup references: the controller, else the file's stem.
            var stem = controller ?? Path.GetFileNameWithoutExtension(filePath);

            // fx:controller="…" ⇒ link the view to its code behind.
            if (controller is not null && controller.Length > 0)
                // No enclosing symbol: this reference sits at the root element.
                refs.Add(new SymbolReference
                {
                    TargetName = CodeBehindRefPrefix + LastSegment(controller),
                    FilePath = filePath,
                    Line = LineOf(root!, 1),
                    FromSymbolFullName = null,
                    Snippet = "fx:controller=\"" + controller + "\"",
                });

            // Collected before the element walk so every tag can be checked against the imports.
            var customTags = CustomImports(doc);

            foreach (var el in doc.Descendants())
            {
                var line = LineOf(el);

                // Only imported user classes count; a platform tag such as Button is never in this
                // set.
                if (customTags.Contains(el.Name.LocalName))
                    // A custom component tag is a reference to the component class.
                    MarkupRefs.Add(refs, el.Name.LocalName, filePath, line, stem,
                        "<" + el.Name.LocalName + ">", int.MaxValue);

                foreach (var attr in el.Attributes())
                {
                    var value = attr.Value;

                    // Event handler `onAction="#methodName"` / `#id.method` ⇒
                    // link the method to this markup.
                    if (value.StartsWith('#') && value.Length > 1)
                        MarkupRefs.Add(refs, Ident(value[1..]), filePath, LineOf(attr, line), stem,
                            attr.Name.LocalName + "=\"" + value + "\"", int.MaxValue);
                    // `fx:id="lottieView"` ⇒ reference to the controller field.
                    else if (IsFx(attr.Name, "id"))
                        MarkupRefs.Add(refs, value, filePath, LineOf(attr, line), stem,
                            "fx:id=\"" + value + "\"", int.MaxValue);
                }
            }
        }
        catch
        {
            // Best-effort: an unparseable FXML file yields no references.
            return new FileIndexResult { FilePath = filePath, Language = Language };
        }

        return new FileIndexResult { FilePath = filePath, Language = Language, References = refs };
    }

    /// <summary>
    /// Simple names imported into the document from the USER's own packages —
    /// the element names of the FXML's custom component tags
    /// (<c>&lt;?import …?&gt;</c>). JavaFX's own/platform packages are
    /// dropped so a user class can't collide with <c>Button</c> and
    /// wildcard imports never contribute.
    /// </summary>
    private static HashSet<string> CustomImports(XDocument doc)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        // Top-level instructions are read first; the descendant pass can add the same name again,
        // which the set absorbs.
        foreach (var pi in doc.Nodes().OfType<XProcessingInstruction>()
                     .Concat(doc.DescendantNodes().OfType<XProcessingInstruction>()))
        {
            if (!string.Equals(pi.Target, "import", StringComparison.Ordinal)) continue;
            var fqn = pi.Data.Trim();
            // Wildcard imports name no single class, so they cannot map a tag.
            if (fqn.EndsWith(".*", StringComparison.Ordinal)) continue;
            // Uses the shared catalog prefixes, not this module's Markup vocabulary directly.
            if (MarkupCatalog.NonUserImportPrefixes.Any(p => fqn.StartsWith(p, StringComparison.Ordinal)))
                continue;
            // With no dot the whole name is kept; a trailing dot leaves an empty name, which is
            // dropped.
            var simple = fqn[(fqn.LastIndexOf('.') + 1)..];
            if (simple.Length > 0) set.Add(simple);
        }
        return set;
    }

    private static string LastSegment(string fqn)
    {
        var dot = fqn.LastIndexOf('.');
        // "com.app.MainController" gives "MainController"; a name with no dot is returned trimmed.
        return (dot >= 0 ? fqn[(dot + 1)..] : fqn).Trim();
    }

    private static string? FxAttr(XElement? root, string local)
        => root?.Attributes().FirstOrDefault(a => IsFx(a.Name, local))?.Value;

    /// <summary>
    /// The namespace is matched by substring, so any URI containing javafx.com/fxml qualifies as
    /// fx:.
    /// </summary>
    private static bool IsFx(XName name, string local)
        => name.LocalName == local && name.NamespaceName.Contains("javafx.com/fxml", StringComparison.Ordinal);

    private static string Ident(string value)
    {
        // Stops at the first character that is not a letter, digit or underscore: "save()" gives
        // "save".
        var i = 0;
        while (i < value.Length && (char.IsLetterOrDigit(value[i]) || value[i] == '_')) i++;
        return value[..i];
    }

    /// <summary>
    /// Line 0 or missing line info falls back, to 1 by default.
    /// </summary>
    private static int LineOf(IXmlLineInfo info, int fallback = 1)
        => info.HasLineInfo() && info.LineNumber > 0 ? info.LineNumber : fallback;
}
