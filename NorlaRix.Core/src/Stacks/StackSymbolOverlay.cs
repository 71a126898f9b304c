using NorlaRix.Core.Common;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships.Graph;
using NorlaRix.Core.Stacks.Cms;
using NorlaRix.Core.Stacks.Dart;
using NorlaRix.Core.Stacks.Java;
using NorlaRix.Core.Stacks.Kotlin;
using NorlaRix.Core.Stacks.Python;
using NorlaRix.Core.Stacks.Scala;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// What a detected stack says about the role of each file and symbol: the framework's entry,
/// router and store files, the base types and annotations that declare a role, the stack's
/// declared entities and registered middleware, its file-role conventions and the CMS's
/// template and lifecycle files. The single home of "what is this symbol's declared role".
/// </summary>
public sealed class StackSymbolOverlay
{
    /// <summary>Role words a type name ends with, in the order they are tried.</summary>
    private static readonly (string Word, SymbolRole Role)[] NameRoles =
    [
        ("Controller", SymbolRole.Controller), ("Repository", SymbolRole.Repository),
        ("Entity", SymbolRole.Entity), ("Component", SymbolRole.Component),
        ("Store", SymbolRole.Store), ("Middleware", SymbolRole.Middleware),
        ("Service", SymbolRole.Service), ("Router", SymbolRole.Routing), ("Routes", SymbolRole.Routing),
    ];

    private static readonly string[] HelperWords = ["Helper", "Helpers", "Util", "Utils", "Utility", "Utilities", "Shared"];

    private static readonly string[] PythonTemplateExtensions = [".html", ".htm", ".jinja", ".jinja2", ".j2"];

    private readonly StackReport _report;
    private readonly PathIndex<bool> _storeFiles = new();
    private readonly HashSet<string> _middleware = new(StringComparer.Ordinal);
    private readonly HashSet<string> _entities = new(StringComparer.Ordinal);
    private readonly HashSet<string> _handlers = new(StringComparer.Ordinal);

    private StackSymbolOverlay(StackReport report)
    {
        _report = report;
        foreach (var s in report.StateArtifacts.Where(s => s.Kind == "store")) _storeFiles.Add(s.File, true);
        foreach (var m in report.Middleware) _middleware.Add(m.Name);
        foreach (var e in report.Entities) _entities.Add(e.Name);
        foreach (var ep in report.Endpoints) _handlers.Add(GraphNames.SimpleName(ep.Handler));
    }

    /// <summary>The overlay of <paramref name="report"/>; a missing report gives the empty stack's.</summary>
    public static StackSymbolOverlay From(StackReport? report) => new(report ?? StackReport.Empty);

    public bool IsEntryFile(string path) => EntryPointCatalog.EntryFiles.Any(p => EndsWith(path, p));

    public bool IsRouterFile(string path) => EntryPointCatalog.RouterFiles.Any(p => EndsWith(path, p));

    /// <summary>Whether the stack found a state container (a Pinia, Vuex, Redux… store) declared in the file.</summary>
    public bool IsStoreFile(string path) => _storeFiles.TryGet(path, out _);

    /// <summary>A markup file under a <c>templates</c> folder of a Python stack (Django, Jinja).</summary>
    public bool IsPythonTemplate(string path) =>
        _report.Language == "Python"
        && Segments(path).Contains("templates", StringComparer.OrdinalIgnoreCase)
        && PythonTemplateExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public bool IsCmsTemplateFile(string path) =>
        _report.Cms is { } cms
        && (CmsRoleCatalog.TemplateFilesFor(cms.Cms).Contains(Path.GetFileName(path))
            || Segments(path).SkipLast(1).Any(CmsRoleCatalog.TemplateDirsFor(cms.Cms).Contains));

    public bool IsCmsLifecycleFile(string path) =>
        _report.Cms is { } cms && CmsRoleCatalog.LifecycleFilesFor(cms.Cms).Contains(Path.GetFileName(path));

    /// <summary>The role a framework base type of <paramref name="sym"/> declares, in its language's catalog.</summary>
    public SymbolRole? BaseRole(CodeSymbol sym)
    {
        var catalog = sym.Language switch
        {
            "Java" => JavaRoleCatalog.BaseRoles,
            "Kotlin" => KotlinRoleCatalog.BaseRoles,
            "Python" => PythonRoleCatalog.BaseRoles,
            "Scala" => ScalaRoleCatalog.BaseRoles,
            "Dart" => DartRoleCatalog.BaseRoles,
            "PHP" when _report.Cms is { } cms => CmsRoleCatalog.For(cms.Cms),
            _ => null,
        };
        if (catalog is null) return null;
        foreach (var b in sym.BaseTypes)
        {
            // Kotlin's catalog keys the qualified "RecyclerView.Adapter" as written, so the
            // written form is tried before the simple name.
            var written = b.Split('<')[0].Trim();
            if (catalog.TryGetValue(written, out var role) || catalog.TryGetValue(GraphNames.SimpleName(written), out role)) return role;
        }
        return null;
    }

    /// <summary>The role an annotation on <paramref name="sym"/> declares (Java, and Kotlin over the JVM's).</summary>
    public SymbolRole? AnnotationRole(CodeSymbol sym)
    {
        foreach (var a in sym.Annotations)
        {
            var name = AnnotationName(a);
            if (sym.Language == "Kotlin" && KotlinRoleCatalog.AnnotationRoles.TryGetValue(name, out var k)) return k;
            if (sym.Language is "Java" or "Kotlin" && JavaRoleCatalog.AnnotationRoles.TryGetValue(name, out var j)) return j;
        }
        return null;
    }

    public SymbolRole RoleOf(CodeSymbol sym, bool fileNameFallback) => RoleOf(sym, fileNameFallback, out _);

    /// <summary>
    /// The role of <paramref name="sym"/>: declared first (base type, annotation, the stack's
    /// entities and registered middleware), then, with <paramref name="fileNameFallback"/>, the
    /// role word its name or its file's name ends with. <paramref name="reason"/> says which.
    /// </summary>
    public SymbolRole RoleOf(CodeSymbol sym, bool fileNameFallback, out string reason)
    {
        if (BaseRole(sym) is { } b) { reason = "base type"; return b; }
        if (AnnotationRole(sym) is { } a) { reason = "annotation"; return a; }
        if (SymbolKindRules.IsTypeOrModule(sym.Kind) && _entities.Contains(sym.Name)) { reason = "stack: ORM entity"; return SymbolRole.Entity; }
        if (_middleware.Contains(sym.Name)) { reason = "stack: registered middleware"; return SymbolRole.Middleware; }

        if (fileNameFallback)
        {
            foreach (var (word, role) in NameRoles)
                if (sym.Name.Length > word.Length && sym.Name.EndsWith(word, StringComparison.Ordinal))
                {
                    reason = $"{sym.Name} ends with {word}";
                    return role;
                }
            var stem = Path.GetFileNameWithoutExtension(sym.FilePath);
            foreach (var (word, role) in NameRoles)
                if (stem.Length > word.Length && stem.EndsWith(word, StringComparison.OrdinalIgnoreCase))
                {
                    reason = $"file {Path.GetFileName(sym.FilePath)} ends with {word}";
                    return role;
                }
        }
        reason = string.Empty;
        return SymbolRole.Plain;
    }

    /// <summary>
    /// The role the stack's file-role conventions give a file's name: the role, whether the rule
    /// asserts it (a framework file name) or only votes, and the matched pattern.
    /// </summary>
    public (SymbolRole Role, bool Identity, string Name)? FileRole(string path)
    {
        foreach (var rule in _report.RoleFiles)
            if (MatchesRule(path, rule.Pattern)) return (rule.Role, rule.Mandated, rule.Pattern);
        return null;
    }

    public bool IsHelperName(CodeSymbol sym) =>
        HelperWords.Any(w => sym.Name.EndsWith(w, StringComparison.Ordinal))
        || HelperWords.Any(w => Path.GetFileNameWithoutExtension(sym.FilePath).EndsWith(w, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whether the stack itself calls <paramref name="sym"/>: a route handler, a registered
    /// middleware, a member of a type whose framework role is declared, or a symbol that only an
    /// entry or router file holds.
    /// </summary>
    public bool IsFrameworkEntryPoint(CodeSymbol sym)
    {
        if (_handlers.Contains(sym.Name) || _middleware.Contains(sym.Name)) return true;
        if (sym.Annotations.Any(a => _report.DispatchedMarkers.Contains(AnnotationName(a)))) return true;
        if (_report.DispatchedNames.Contains(sym.Name)) return true;
        if (EntryPointCatalog.LifecycleMethods.Contains(sym.Name)) return true;
        return IsEntryFile(sym.FilePath) || IsRouterFile(sym.FilePath);
    }

    /// <summary>An entry/router pattern ends the path: "/main.py", "-routing.module.ts", "NavGraph.kt".</summary>
    private static bool EndsWith(string path, string pattern) =>
        ("/" + path.Replace('\\', '/')).EndsWith(pattern, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A <see cref="FileRoleRule.Pattern"/>: an optional <c>**/</c> prefix, then a literal name, a
    /// name with one <c>*</c>, or a suffix (<c>.controller.ts</c>, or <c>.controller</c> before the extension).
    /// </summary>
    private static bool MatchesRule(string path, string pattern)
    {
        var name = Path.GetFileName(path);
        var p = pattern.StartsWith("**/", StringComparison.Ordinal) ? pattern[3..] : pattern;
        var star = p.IndexOf('*');
        if (star >= 0)
            return name.Length >= p.Length - 1
                   && name.StartsWith(p[..star], StringComparison.OrdinalIgnoreCase)
                   && name.EndsWith(p[(star + 1)..], StringComparison.OrdinalIgnoreCase);
        if (name.Equals(p, StringComparison.OrdinalIgnoreCase)) return true;
        return p.Length > 0 && p[0] is '.' or '-'
               && (name.EndsWith(p, StringComparison.OrdinalIgnoreCase)
                   || Path.GetFileNameWithoutExtension(name).EndsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>An annotation's bare name: "@app.route" and "route" are both "route".</summary>
    internal static string AnnotationName(string annotation) => GraphNames.SimpleName(annotation.TrimStart('@'));

    private static IEnumerable<string> Segments(string path) => path.Split('/', '\\');

}
