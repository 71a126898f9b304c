/*
 * Turns Android layout XML into symbol references for the index. Index first rejects files outside
 * a res/layout folder, then parses the XML with line info and walks every element. Data-binding
 * variable and import types, dotted custom-view tags, android:onClick handlers, android:id values
 * in raw and camel-case form, and names inside @{...} expressions each become a reference through
 * Add. Line numbers come from the attribute where available and fall back to the element's line.
 * Any parse or walk failure yields an empty result instead of an error.
 */
using System.Xml;
using System.Xml.Linq;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Kotlin.Android.Indexer;

/// <summary>
/// Records every reference an Android layout XML makes to the code, at the attribute's own line:
/// custom-view and <c>&lt;fragment android:name&gt;</c> tags, Data-Binding <c>&lt;variable type&gt;</c>,
/// <c>android:onClick</c> and binding-expression members.
/// </summary>
public sealed class AndroidLayoutIndexer : ILanguageIndexer
{
    public string Language => "Android Layout";

    public IReadOnlyCollection<string> Extensions { get; } = [".xml"];

    /// <summary>
    /// Non-layout XML files and documents without a root return a result with no references.
    /// </summary>
    public FileIndexResult Index(string filePath, string sourceText)
    {
        if (!IsLayout(filePath))
        {
            return new FileIndexResult { FilePath = filePath, Language = Language };
        }

        var refs = new List<SymbolReference>();
        try
        {
            var doc = XDocument.Parse(sourceText, LoadOptions.SetLineInfo);
            if (doc.Root == null)
            {
                return new FileIndexResult { FilePath = filePath, Language = Language };
            }

            // Descendants includes the root element, so a custom-view root tag is recorded too.
            foreach (XElement element in doc.Descendants())
            {
                int line = LineOf(element);
                string tag = element.Name.LocalName;

                // For <variable type="com.example.User"> the reference is User; continue skips the
                // attribute checks for these elements.
                if (tag is "variable" or "import")
                {
                    string? type = element.Attribute("type")?.Value;
                    if (!string.IsNullOrEmpty(type))
                    {
                        Add(refs, LastSegment(type), filePath, line, $"<{tag} type=\"{type}\">");
                    }
                    continue;
                }

                // A dotted tag is a fully qualified view class: <com.example.ChartView> records
                // ChartView.
                if (tag.Contains('.', StringComparison.Ordinal))
                {
                    Add(refs, LastSegment(tag), filePath, line, "<" + tag + ">");
                }

                foreach (XAttribute attr in element.Attributes())
                {
                    string value = attr.Value;
                    if (value.Length == 0)
                    {
                        continue;
                    }

                    string local = attr.Name.LocalName;
                    // onClick values that are binding expressions fail this test and fall through
                    // to the @{ branch below.
                    if (local == "onClick" && attr.Name.NamespaceName == AndroidNs && !value.StartsWith("@{", StringComparison.Ordinal))
                    {
                        // android:onClick names a method on the layout's Context - a real reference.
                        string? name = Identifier(value);
                        if (name is { Length: > 0 })
                        {
                            Add(refs, name, filePath, LineOf(attr, line), "android:onClick=\"" + value + "\"");
                        }
                    }
                    else if (local == "id" && attr.Name.NamespaceName == AndroidNs && value.StartsWith("@+id/", StringComparison.Ordinal))
                    {
                        // ViewBinding exposes android:id as a property: `android:id="@+id/nett_amt"`
                        // is accessed from code as `binding.nettAmt`, so record both spellings.
                        string raw = value[5..];
                        // raw is the id after the five-character "@+id/" prefix; ids written as
                        // @id/ without the plus never reach this branch.
                        Add(refs, raw, filePath, LineOf(attr, line), "android:id=\"" + value + "\"");
                        string camel = ToCamelCase(raw);
                        // An id without underscores is already its own property name, so only one
                        // reference is added.
                        if (!string.Equals(camel, raw, StringComparison.Ordinal))
                        {
                            Add(refs, camel, filePath, LineOf(attr, line), "android:id=\"" + value + "\"");
                        }
                    }
                    else if (value.StartsWith("@{", StringComparison.Ordinal))
                    {
                        // Each distinct name in the expression is recorded once, with the
                        // attribute name and value as the snippet.
                        foreach (string member in BindingMembers(value))
                        {
                            Add(refs, member, filePath, LineOf(attr, line), local + "=\"" + value + "\"");
                        }
                    }
                }
            }
        }
        catch
        {
            // Malformed XML - layouts get rewritten constantly and a half-typed file is normal.
            return new FileIndexResult { FilePath = filePath, Language = Language };
        }

        return new FileIndexResult { FilePath = filePath, Language = Language, References = refs };
    }

    private static bool IsLayout(string filePath)
    {
        // Backslashes are normalised first so Windows paths match. The text after the last /res/
        // must start with layout, which admits qualified folders: res/layout-land/main.xml passes,
        // while res/values/strings.xml does not.
        string p = filePath.Replace('\\', '/');
        int res = p.LastIndexOf("/res/", StringComparison.OrdinalIgnoreCase);
        return res >= 0 && p[(res + 5)..].StartsWith("layout", StringComparison.OrdinalIgnoreCase);
    }

    private const string AndroidNs = "http://schemas.android.com/apk/res/android";

    /// <summary>
    /// Literals, primitive type names and View visibility constants that BindingMembers never
    /// reports.
    /// </summary>
    private static readonly HashSet<string> Keywords = new(StringComparer.Ordinal)
    {
        "true", "false", "null", "default", "String", "int", "boolean", "View", "GONE", "VISIBLE", "INVISIBLE",
    };

    /// <summary>Members read inside a <c>"@{...}"</c> binding expression, deduplicated.</summary>
    private static IEnumerable<string> BindingMembers(string expression)
    {
        // Words are runs of letters, digits and underscores. The loop runs one past the end and
        // reads a space there, so a trailing word is still flushed. For "@{vm.isLoading ?
        // View.GONE : View.VISIBLE}" it yields vm and isLoading.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        int start = -1;
        for (int i = 0; i <= expression.Length; i++)
        {
            char c = i < expression.Length ? expression[i] : ' ';
            bool ident = char.IsLetterOrDigit(c) || c == '_';
            if (ident && start < 0)
            {
                start = i;
            }
            else if (!ident && start >= 0)
            {
                string word = expression[start..i];
                start = -1;
                // Single characters, words starting with a digit, keywords and repeats are
                // dropped.
                if (word.Length > 1 && !char.IsDigit(word[0]) && !Keywords.Contains(word) && seen.Add(word))
                {
                    yield return word;
                }
            }
        }
    }

    /// <summary>How AAPT2 turns an id into a ViewBinding property: <c>nett_amt</c> → <c>nettAmt</c>.</summary>
    private static string ToCamelCase(string raw)
    {
        if (raw.IndexOf('_', StringComparison.Ordinal) < 0)
        {
            return raw;
        }
        // Empty pieces are removed, so "a__b" gives aB and a leading underscore disappears, while
        // an id made only of underscores comes back unchanged. The first piece keeps its case.
        string[] parts = raw.Split('_', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return raw;
        }
        var sb = new System.Text.StringBuilder(parts[0]);
        for (int i = 1; i < parts.Length; i++)
        {
            // Each later piece gets an upper-case first letter: nett_amt becomes nett + A + mt =
            // nettAmt.
            sb.Append(char.ToUpperInvariant(parts[i][0])).Append(parts[i], 1, parts[i].Length - 1);
        }
        return sb.ToString();
    }

    /// <summary>Last dotted segment of a name, whitespace trimmed: <c>android.widget.TextView</c> → <c>TextView</c>.</summary>
    private static string LastSegment(string name)
    {
        int cut = name.LastIndexOf('.');
        string s = cut < 0 ? name : name[(cut + 1)..];
        return s.Trim();
    }

    /// <summary>The identifier at the start of a handler reference (<c>onSave$app_debug</c> → <c>onSave</c>).</summary>
    private static string Identifier(string value)
    {
        // Stops at the first character that is not a letter, digit or underscore; a value starting
        // with such a character yields an empty string, which the caller ignores.
        int end = 0;
        while (end < value.Length && (char.IsLetterOrDigit(value[end]) || value[end] == '_'))
        {
            end++;
        }
        return value[..end];
    }

    private static void Add(List<SymbolReference> into, string name, string filePath, int line, string snippet)
    {
        // Empty names are never recorded; FromSymbolFullName stays null because a layout reference
        // has no enclosing code symbol.
        if (name.Length == 0)
        {
            return;
        }
        into.Add(new SymbolReference
        {
            TargetName = name, FilePath = filePath, Line = line, FromSymbolFullName = null, Snippet = snippet,
        });
    }

    private static int LineOf(XObject node)
    {
        if (node is IXmlLineInfo info && info.HasLineInfo())
        {
            return info.LineNumber;
        }
        return 1;
    }

    /// <summary>Some parse paths drop line info; fall back rather than collapse every reference to line 1.</summary>
    private static int LineOf(XObject node, int fallback)
    {
        // A missing line reads as 1, so a result of 1 is replaced by the fallback, which here is
        // the element's line.
        int line = LineOf(node);
        return line > 1 ? line : fallback;
    }
}
