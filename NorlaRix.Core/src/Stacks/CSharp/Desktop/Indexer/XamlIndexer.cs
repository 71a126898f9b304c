using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Indexing.Markup;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks.CSharp;

namespace NorlaRix.Core.Stacks.CSharp.Desktop.Indexer;

/// <summary>Indexes Avalonia / MAUI / WPF / UWP / WinUI XML markup. Each element becomes an <see cref="MarkupKind.Element"/>
/// ref to its local type name (intra-project when a class in this project shares the name, dangling otherwise),
/// <c>x:Class</c> becomes <c>@codebehind:</c> refs to the partial class, and <c>{x:Bind}</c> /
/// <c>{CompiledBinding}</c> / <c>{Binding}</c> path roots become <see cref="MarkupKind.PropertyBind"/> refs.</summary>
public sealed partial class XamlIndexer : ILanguageIndexer
{
    private const string CodeBehindRefPrefix = "@codebehind:";
    /// <summary>
    /// x:Class, x:DataType and other x: attributes are only recognised under this namespace URI; a
    /// different URI on the x prefix makes them look like ordinary attributes.
    /// </summary>
    private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

    public string Language => "XAML";

    public IReadOnlyCollection<string> Extensions { get; } = [".axaml", ".xaml"];

    /// <summary>
    /// Only the first path segment is used later, so {Binding User.Name} refers to User. Paths that
    /// start with '(' or '[' do not match.
    /// </summary>
    [GeneratedRegex(@"\{\s*(?:x:Bind|CompiledBinding|Binding)\s+(?:Path\s*=\s*)?(?<p>[A-Za-z_][\w.]*)", RegexOptions.Compiled)]
    private static partial Regex BindingPath();

    [GeneratedRegex(@"^[A-Za-z_]\w*$", RegexOptions.Compiled)]
    private static partial Regex HandlerName();

    /// <summary>An event attribute is exactly an event whose handler is a method named by one identifier: WPF's plain
    /// <c>MouseDoubleClick</c>, Avalonia's attached <c>Button.Click</c>, MAUI's <c>SelectionChanged</c>. The name list
    /// is the shared <see cref="MarkupCatalog.ViewEvents"/> catalog.</summary>
    private static bool IsKnownEvent(string eventName) => MarkupCatalog.ViewEvents.Contains(eventName);

    public FileIndexResult Index(string filePath, string sourceText)
    {
        List<SymbolReference> references = [];

        try
        {
            // Any parse failure falls through to the catch below, which returns an empty result
            // for the file rather than throwing.
            XDocument doc = XDocument.Parse(sourceText, LoadOptions.SetLineInfo);

            // x:Class wires markup to its code-behind class (root element only).
            string? xClass = doc.Root?.Attribute(Xaml + "Class")?.Value;

            if (xClass is [_, ..])
            {
                references.Add(new SymbolReference
                {
                    TargetName = CodeBehindRefPrefix + SimpleTypeName(xClass),
                    FilePath = filePath,
                    Line = LineOf(doc.Root, 1),
                    FromSymbolFullName = null,
                    Snippet = $"x:Class=\"{xClass}\""
                });
            }

            // Descendants includes the root, so a root element from a clr-namespace or using:
            // namespace is also recorded.
            foreach (XElement el in doc.Descendants())
            {
                int line = LineOf(el, 1);
                string ns = el.Name.NamespaceName;

                // Element = instantiation of its local type (builtin vocabulary filtered at write time).
                if (ns.StartsWith("clr-namespace:", StringComparison.Ordinal) || ns.StartsWith("using:", StringComparison.Ordinal))
                {
                    MarkupRefs.Add(references, el.Name.LocalName, filePath, line, xClass, $"<{el.Name.LocalName}>");
                }

                // <Window.DataContext><vm:MainWindowViewModel /></…> — the child element is the framework-wrapped view-model instance.
                if (xClass is not null
                    && el.Name.LocalName.EndsWith(".DataContext", StringComparison.Ordinal)
                    && el.Elements().FirstOrDefault() is { } dataContext)
                {
                    string dcNs = dataContext.Name.NamespaceName;

                    if (dcNs.StartsWith("clr-namespace:", StringComparison.Ordinal) || dcNs.StartsWith("using:", StringComparison.Ordinal))
                    {
                        MarkupRefs.Add(references, dataContext.Name.LocalName, filePath, LineOf(dataContext, line), xClass, $"<{dataContext.Name.LocalName}/>");
                    }
                }

                foreach (XAttribute attr in el.Attributes())
                {
                    string value = attr.Value;

                    // x:DataType / DataContext design-time instance → the view-model type.
                    if (attr.Name == Xaml + "DataType" || attr.Name.LocalName == "DataContext")
                    {
                        string? vmType = ViewModelType(value);
                        if (vmType is [_, ..])
                        {
                            MarkupRefs.Add(references, vmType, filePath, LineOf(attr, line), xClass, $"{attr.Name.LocalName}=\"{value}\"");
                            continue;
                        }
                    }

                    // Event = the attribute's local name after any owner prefix: WPF's MouseDoubleClick="Handler",
                    // Avalonia's Button.Click="Handler" and MAUI's SelectionChanged="Handler" all route to the handler.
                    if (IsKnownEvent(AfterLastDot(attr.Name.LocalName)) && HandlerName().IsMatch(value))
                    {
                        MarkupRefs.Add(references, value, filePath, LineOf(attr, line), xClass, $"{attr.Name.LocalName}=\"{value}\"");
                        continue;
                    }

                    // {Binding X.Y} → the root property the owning ViewModel must declare (resolved at query time).
                    if (value.Contains("Bind", StringComparison.Ordinal))
                    {
                        foreach (Match m in BindingPath().Matches(value))
                        {
                            string root = m.Groups["p"].Value.Split('.')[0];
                            MarkupRefs.Add(references, root, filePath, LineOf(attr, line), xClass, $"{attr.Name.LocalName}=\"{value}\"");
                        }
                    }
                }
            }
        }
        catch
        {
            // Malformed markup yields a result with no references rather than a partial list.
            return new FileIndexResult { FilePath = filePath, Language = Language };
        }

        return new FileIndexResult { FilePath = filePath, Language = Language, References = references };
    }

    private static string AfterLastDot(string name)
    {
        int i = name.LastIndexOf('.');

        // With no dot the whole name is kept, so Click and Button.Click both resolve to Click.
        return i < 0 ? name : name[(i + 1)..];
    }

    /// <summary><c>vm:MyApp.ViewModels.MainViewModel`1</c> → <c>MainViewModel</c>: strips any XML prefix, the namespace
    /// path, and generic arity.</summary>
    private static string SimpleTypeName(string raw)
    {
        string name = raw.Trim();

        // LastIndexOf takes the part after the final colon, so prefixed names such as vm:Type and
        // using:Ns.Type both reduce to the type name.
        int colon = name.LastIndexOf(':');

        if (colon >= 0)
        {
            name = name[(colon + 1)..];
        }

        int dot = name.LastIndexOf('.');

        if (dot >= 0)
        {
            name = name[(dot + 1)..];
        }

        int tick = name.IndexOf('`');

        if (tick >= 0)
        {
            name = name[..tick];
        }

        return name.Trim();
    }

    /// <summary>Extract the view-model type from a <c>DataContext</c>/<c>DataType</c> value: a concrete type name,
    /// or a <c>d:DesignInstance Type=&quot;…&quot;</c> markup extension. Data-context expressions (<c>{Binding}</c>,
    /// <c>{Binding Vm}</c>, <c>{StaticResource …}</c>) are not an inline design instance, so they yield nothing.</summary>
    private static string? ViewModelType(string value)
    {
        string v = value.Trim();

        // Any value starting with a markup extension only counts when it contains DesignInstance;
        // {Binding} and {StaticResource} give null.
        if (v.StartsWith("{", StringComparison.Ordinal))
        {
            Match m = DesignInstance().Match(v);

            return m.Success ? SimpleTypeName(m.Groups["t"].Value) : null;
        }

        return !v.Contains('{') && v.Length > 0 ? SimpleTypeName(v) : null;
    }

    [GeneratedRegex(@"DesignInstance\s+(?:Type\s*=\s*)?(?<t>[\w:.`]+)", RegexOptions.Compiled)]
    private static partial Regex DesignInstance();

    /// <summary>
    /// Falls back to the caller's line when no line info is present, for example the parent
    /// element's line for an attribute.
    /// </summary>
    private static int LineOf(IXmlLineInfo info, int fallback = 1) =>
        info.HasLineInfo() && info.LineNumber > 0 ? info.LineNumber : fallback;
}
