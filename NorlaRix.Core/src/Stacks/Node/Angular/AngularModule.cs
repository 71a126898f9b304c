/*
 * Finds Angular constructs in a Node project. The package.json dependency marks the project as an
 * Angular web UI. Only in deep mode is each source file scanned by four independent regex passes:
 * route entries, decorated classes with their injected types, component selectors and templateUrl
 * pairings. Each pass appends to its own result list and has its own dedupe set, and those sets
 * live for the whole Contribute call, so the first file to yield a key claims it. Only the routes
 * pass reads the module-bindings map, built once up front, to turn an imported class or a lazy
 * import into a file path.
 */
using System.Text.RegularExpressions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Node.Angular;

/// <summary>
/// Angular routes, the decorated classes (components, services, pipes, directives, modules and
/// their constructor dependencies), component selectors, the lifecycle hooks a component can
/// define, and the component's template pairing. Routes are read from objects carrying a literal
/// <c>path</c>, and a lazy <c>loadComponent</c> entry resolves its target file by the import inside.
/// </summary>
internal sealed class AngularModule : INodeModule
{
    /// <summary>
    /// Ceiling for each result list. The route, selector and template passes check it only when
    /// they start a file, while the decorator pass checks it before every hit.
    /// </summary>
    private const int Cap = 400;

    /// <summary>
    /// The \1 backreference makes the closing quote match the opening one, and the url may hold no
    /// quote character of any kind.
    /// </summary>
    private static readonly Regex TemplateUrl = new(
        @"templateUrl\s*:\s*(['""`])(?<url>[^'""`]+)\1", RegexOptions.Compiled);
    private static readonly Regex SelectorDecl = new(
        @"selector\s*:\s*(['""`])(?<sel>[^'""`]+)\1", RegexOptions.Compiled);
    /// <summary>
    /// The path may be empty, so the root route '' is captured. The \b stops a key such as subpath:
    /// from matching, and the match is case-sensitive.
    /// </summary>
    private static readonly Regex ObjPath = new(@"\bpath\s*:\s*(['""`])(?<path>[^'""`]*)\1", RegexOptions.Compiled);
    /// <summary>
    /// Captures the first identifier after component:, e.g. HomeComponent in component:
    /// HomeComponent. The capital C in loadComponent keeps that key out of this case-sensitive
    /// match.
    /// </summary>
    private static readonly Regex Component = new(@"\bcomponent\s*:\s*(\w+)", RegexOptions.Compiled);
    private static readonly Regex LazyLoad = new(@"loadComponent\s*:|loadChildren\s*:", RegexOptions.Compiled);
    private static readonly Regex LazyComponent = new(@"loadComponent\s*:", RegexOptions.Compiled);
    /// <summary>
    /// Reads the exported name from an arrow whose parameter is m, e.g. HomeComponent from .then(m
    /// =&gt; m.HomeComponent). Any other parameter name leaves the target as the placeholder.
    /// </summary>
    private static readonly Regex LazyName = new(@"=>\s*m\s*\.\s*(\w+)", RegexOptions.Compiled);

    // The specifier of a lazy import.
    private static readonly Regex LazySpec = new(@"import\s*\(\s*(['""`])([^'""`]+)\1", RegexOptions.Compiled);
    /// <summary>
    /// Each decorator is searched in turn over the whole file. The state set is keyed on class name
    /// only, so a class already recorded under an earlier entry keeps that earlier kind.
    /// </summary>
    private static readonly (string Decorator, string Kind)[] Decorators =
    {
        ("@Component", "component"),
        ("@Injectable", "service"),
        ("@NgModule", "module"),
        ("@Directive", "directive"),
        ("@Pipe", "pipe"),
    };

    private static readonly Regex ClassAfter = new(@"\bclass\s+(\w+)", RegexOptions.Compiled);
    /// <summary>
    /// Captures the parameter list up to the first closing parenthesis.
    /// </summary>
    private static readonly Regex Ctor = new(@"constructor\s*\(([^)]*)\)", RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Skips access modifiers and decorators before each parameter, then takes the name and the
    /// type. Group 2 is the type's leading identifier, so a generic type such as
    /// Store&lt;AppState&gt; yields Store.
    /// </summary>
    private static readonly Regex CtorParam = new(
        @"(?:private|public|protected|readonly|@\w+\([^)]*\)|@\w+|\s)+\b(\w+)\s*:\s*([A-Za-z_]\w*)", RegexOptions.Compiled);

    private static readonly Regex InjectCall = new(@"\binject\s*\(\s*([A-Za-z_]\w*)\s*\)", RegexOptions.Compiled);

    // Framework-provided tokens that appear as constructor types but are not application classes.
    private static readonly HashSet<string> BuiltIn = new(StringComparer.Ordinal)
    {
        "HttpClient", "Router", "ActivatedRoute", "ChangeDetectorRef", "ElementRef", "Renderer2", "NgZone",
        "FormBuilder", "Location", "Document", "Window", "PLATFORM_ID", "TemplateRef", "ViewContainerRef", "Injector",
    };

    private static readonly DepSignal[] Signals =
    {
        new("\"@angular/core\"", ProjectSurface.WebUi, "Angular"),
    };

    /// <summary>
    /// Detection is a case-insensitive substring test on the package.json text.
    /// </summary>
    public bool Matches(NodeContext ctx)
        => ctx.PackageJson.Contains("\"@angular/core\"", StringComparison.OrdinalIgnoreCase);

    public void Contribute(NodeContext ctx, NodeModuleResult r)
    {
        // The surface signal is recorded even in shallow mode; everything below needs Deep.
        StackSignal.EvalDeps(r.Surfaces, ctx.PackageJson, Signals, Confidence.High);
        if (!ctx.Deep)
        {
            return;
        }

        // Route keys are compared case-insensitively and class names case-sensitively, so two
        // classes that differ only in case both appear.
        var seenArtifacts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenState = new HashSet<string>(StringComparer.Ordinal);
        var seenAliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenTemplates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var modules = ModuleBindings.ByPath(ctx.Files);
        foreach (var file in ctx.Files)
        {
            Routes(file, r.PageRoutes, seenArtifacts, modules);
            Blocks(file, r.State, seenState);
            Selectors(file, r.Aliases, seenAliases);
            TemplatePairs(file, r.TemplatePairings, seenTemplates);
        }
    }

    // A component's <c>templateUrl</c> names its markup; the path resolves against the component
    // file, so a renamed class still finds its template.
    private static void TemplatePairs(SourceFile file, List<TemplatePairing> into, HashSet<string> seen)
    {
        // The cheap substring test spares the regex on files that contain no templateUrl at all.
        if (into.Count >= Cap || !file.Text.Contains("templateUrl", StringComparison.Ordinal))
        {
            return;
        }

        foreach (Match match in TemplateUrl.Matches(file.Text))
        {
            string resolved = ResolveRelative(file.Path, match.Groups["url"].Value.Trim());
            // Keyed on component and template together, so one template shared by two components
            // yields two pairings. A path that cannot be resolved comes back empty and is dropped.
            if (resolved.Length > 0 && seen.Add(file.Path + "|" + resolved))
            {
                into.Add(new TemplatePairing(file.Path, resolved));
            }
        }
    }

    private static string ResolveRelative(string fromFile, string rel)
    {
        // A bare file name has no directory to resolve against, so it gives an empty result.
        string? dir = Path.GetDirectoryName(fromFile);
        if (string.IsNullOrEmpty(dir))
        {
            return string.Empty;
        }

        // Path.GetFullPath throws on malformed input; the empty return lets the caller skip that
        // entry.
        try
        {
            // Collapses ./ and ../ segments. For example, src/app/home/home.component.ts with
            // ../shared/x.html gives src/app/shared/x.html, made absolute against the process's
            // current directory when the file path is relative.
            return Path.GetFullPath(Path.Combine(dir, rel));
        }
        catch
        {
            return string.Empty;
        }
    }

    // The component selector is the tag its host renders, so a call site resolves to the file.
    private static void Selectors(SourceFile file, List<ComponentAlias> into, HashSet<string> seen)
    {
        if (into.Count >= Cap || !file.Text.Contains("@Component", StringComparison.Ordinal))
        {
            return;
        }

        foreach (Match m in SelectorDecl.Matches(file.Text))
        {
            string sel = m.Groups["sel"].Value.Trim();
            // Only element selectors are kept. app-root passes, [appHighlight] fails the
            // leading-letter test, and input[appX] and .card are rejected for their bracket or
            // dot. The seen set spans all files, so the first file that declares a selector owns
            // it.
            if (sel.Length == 0 || !char.IsLetter(sel[0]) || sel.Contains('[') || sel.Contains('.') || !seen.Add(sel))
            {
                continue;
            }

            into.Add(new ComponentAlias(sel, file.Path));
        }
    }

    // A route object is an object carrying a literal path; what follows it names the screen, by
    // component class or by lazy import. Only the portion before the next path field is read.
    private static void Routes(
        SourceFile file,
        List<PageRoute> into,
        HashSet<string> seen,
        IReadOnlyDictionary<string, SourceFile> modules)
    {
        string text = file.Text;
        // The prefilter needs the exact text path: with no space before the colon, although the
        // regex itself would allow one.
        if (into.Count >= Cap || !text.Contains("path:", StringComparison.Ordinal))
        {
            return;
        }

        foreach (Match pm in ObjPath.Matches(text))
        {
            // Looks at most 180 characters past the path literal for the entry's target.
            string window = text.Substring(pm.Index + pm.Length, Math.Min(180, text.Length - pm.Index - pm.Length));
            // Searching from index 1 and cutting at the next "path" keeps a sibling entry's
            // component from being credited here. In { path: 'a', component: A }, { path: 'b',
            // component: B }, the window after 'a' stops before path: 'b'.
            int next = window.IndexOf("path", 1, StringComparison.Ordinal);
            if (next > 0)
            {
                window = window.Substring(0, next);
            }

            string? target = null;
            string? targetFile = null;
            // A plain component: key wins over a lazy key in the same window.
            Match cm = Component.Match(window);
            if (cm.Success)
            {
                target = cm.Groups[1].Value;
                targetFile = ModuleBindings.SourceOf(file, target, modules);
            }
            else if (LazyLoad.IsMatch(window))
            {
                // Only a loadComponent entry resolves its import to a file.
                Match lm = LazyName.Match(window);
                // Without a readable m.Name the route still appears, named (lazy).
                target = lm.Success ? lm.Groups[1].Value : "(lazy)";
                // loadChildren gets a name but no file. For loadComponent, the import specifier is
                // resolved relative to this file through the bindings map.
                if (LazyComponent.IsMatch(window) && LazySpec.Match(window) is { Success: true } spec)
                {
                    targetFile = ModuleBindings.ResolveModule(file.Path, spec.Groups[2].Value, modules)?.Path;
                }
            }

            // The key joins path and target, so one path bound to two different targets gives two
            // rows.
            if (target == null || target.Length == 0 || !seen.Add(pm.Groups["path"].Value + " " + target))
            {
                continue;
            }

            into.Add(new PageRoute(RouteText.RoutePath(pm.Groups["path"].Value), target, "Angular", file.Path)
            {
                Origin = PageRouteOrigin.RouteTable,
                ComponentFile = targetFile,
            });
        }
    }

    private static void Blocks(SourceFile file, List<StateArtifact> into, HashSet<string> seen)
    {
        string src = file.Text;
        if (!Decorators.Any(d => src.Contains(d.Decorator, StringComparison.Ordinal)))
        {
            return;
        }

        foreach (var (decorator, kind) in Decorators)
        {
            int search = 0;
            while (into.Count < Cap)
            {
                int at = src.IndexOf(decorator, search, StringComparison.Ordinal);
                if (at < 0)
                {
                    break;
                }

                // Advancing past the decorator guarantees progress even when no class follows it.
                search = at + decorator.Length;
                // The class, its constructor and any inject() calls must fall within 2000
                // characters of the decorator to be seen.
                string window = src.Substring(at, Math.Min(2000, src.Length - at));
                Match cls = ClassAfter.Match(window);
                if (!cls.Success)
                {
                    continue;
                }

                string name = cls.Groups[1].Value;
                // Modules and pipes are listed with no dependencies.
                IReadOnlyList<string> deps = kind is "component" or "service" or "directive"
                    ? Dependencies(window)
                    : Array.Empty<string>();
                // A class name already seen in any file is not added again, even though its
                // dependencies were computed.
                if (seen.Add(name))
                {
                    into.Add(new StateArtifact(kind, name, "Angular", file.Path) { DependsOn = deps });
                }
            }
        }
    }

    // What a component's constructor asks for, and what its inject() calls read, framework
    // tokens removed; at most 24 distinct types.
    private static IReadOnlyList<string> Dependencies(string classWindow)
    {
        // Constructor types come first, then inject() types, each in source order.
        var deps = new List<string>();
        Match ctor = Ctor.Match(classWindow);
        if (ctor.Success)
        {
            foreach (Match p in CtorParam.Matches(ctor.Groups[1].Value))
            {
                AddDep(deps, p.Groups[2].Value);
            }
        }

        foreach (Match p in InjectCall.Matches(classWindow))
        {
            AddDep(deps, p.Groups[1].Value);
        }

        return deps;
    }

    private static void AddDep(List<string> deps, string type)
    {
        // Drops empty names, framework tokens and repeats, and stops at 24 entries. BuiltIn is
        // case-sensitive, so httpClient is not filtered.
        if (type.Length > 0 && !BuiltIn.Contains(type) && !deps.Contains(type) && deps.Count < 24)
        {
            deps.Add(type);
        }
    }

    public IReadOnlyList<FileRoleRule> RoleFiles { get; } = new[]
    {
        new FileRoleRule(".component.ts", SymbolRole.Component, Mandated: true),
        new FileRoleRule(".directive.ts", SymbolRole.Component, Mandated: true),
        new FileRoleRule(".service.ts", SymbolRole.Service, Mandated: true),
        new FileRoleRule(".guard.ts", SymbolRole.Middleware, Mandated: true),
        new FileRoleRule(".interceptor.ts", SymbolRole.Middleware, Mandated: true),
        new FileRoleRule(".resolver.ts", SymbolRole.Middleware, Mandated: true),
        new FileRoleRule(".pipe.ts", SymbolRole.Helper, Mandated: true),
        new FileRoleRule(".module.ts", SymbolRole.Lifecycle, Mandated: true),
    };

    /// <summary>
    /// Angular lifecycle hook names, plus the path endings that mark entry files and router files.
    /// </summary>
    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        LifecycleMethods = new[]
        {
            "ngOnInit", "ngOnDestroy", "ngOnChanges", "ngAfterViewInit",
            "ngAfterViewChecked", "ngAfterContentInit", "ngAfterContentChecked", "ngDoCheck",
        },
        EntryFiles = new[] { "/main.ts", "/index.html" },
        RouterFiles = new[] { "-routing.module.ts", "/app.routes.ts", "/app-routing.module.ts" },
    };

    /// <summary>
    /// Words that occur in template expressions, and the suffix that marks a component template
    /// file.
    /// </summary>
    public MarkupVocabulary Markup { get; } = new()
    {
        TemplateKeywords = new[]
        {
            "let", "of", "as", "in", "true", "false", "null", "undefined", "this", "trackBy",
        },
        TemplateSuffixes = new[] { ".component.html" },
    };
}
