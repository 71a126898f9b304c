/*
 * Detects React from package.json, records the React Native or React surface, and only in deep
 * mode scans every file for route tables and state artifacts. Routes come from JSX Route elements
 * and object-form path/element pairs; the page component is the last capitalized tag in the
 * element expression, and it is resolved to a source file through module bindings. State comes
 * from library regexes, each run only when the file text mentions that library, plus React
 * contexts and custom hooks. Both lists stop at 300 entries and are deduplicated across files by
 * sets shared for one Contribute call.
 */
using System.Text.RegularExpressions;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks.Node.Generic;
using NorlaRix.Core.Stacks.Node.React;

namespace NorlaRix.Core.Stacks.Node.React;

/// <summary>
/// React Native is checked first and owns its pages and components;
/// React owns react-dom apps and Vite+React.
/// State lives in many shapes (Redux slices, stores, atoms, contexts,
/// state machines), so state is one uniform catalog, never a category tree.
/// </summary>
internal sealed class ReactModule : INodeModule
{
    /// <summary>
    /// Applies separately to the page route list and the state list.
    /// </summary>
    private const int Cap = 300;

    /// <summary>
    /// JSX route tables: &lt;Route path="/users" element={&lt;UsersPage /&gt;} /&gt; and
    /// the object form { path: "users", element: &lt;MyPage/&gt; }, nested paths included.
    /// </summary>
    private static readonly Regex JsxRoute = new(
        @"<Route\b(?=[^>]*\bpath\s*=\s*(['""])(?<path>[^'""]*)\1)[^>]*?(?:element\s*=\s*\{(?<el>)|component\s*=\s*\{?(?<comp>\w+))",
        RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// The backreference makes the closing quote match the opening one, which may be ', " or a
    /// backtick.
    /// </summary>
    private static readonly Regex ObjPath = new(
        @"\bpath\s*:\s*(['""`])(?<path>[^'""`]*)\1", RegexOptions.Compiled);
    private static readonly Regex ObjElement = new(@"\belement\s*:\s*", RegexOptions.Compiled);
    private static readonly Regex JsxTag = new(@"<\s*([A-Z]\w*)", RegexOptions.Compiled);
    /// <summary>
    /// Matches only brace pairs with no braces inside, used to blank out attribute values.
    /// </summary>
    private static readonly Regex AttributeExpression = new(
        @"\{[^{}]*\}", RegexOptions.Compiled);

    private static readonly Regex CreateContext = new(
        @"\b(?:export\s+)?const\s+(\w+)\s*=\s*(?:React\.)?createContext\s*(?:<[^>]*>)?\s*\(",
        RegexOptions.Compiled);
    private static readonly Regex HookFn = new(
        @"\bexport\s+(?:default\s+)?(?:async\s+)?function\s+(use[A-Z]\w*)\s*\(",
        RegexOptions.Compiled);
    /// <summary>
    /// The lookahead skips const useX = create( and createStore(, so Zustand-style stores are not
    /// also listed as hooks; create&lt;T&gt;( is skipped too, since the boundary falls before the
    /// angle bracket.
    /// </summary>
    private static readonly Regex HookConst = new(
        @"\b(?:export\s+)?const\s+(use[A-Z]\w*)\s*=\s*(?!create\b|createStore\b)",
        RegexOptions.Compiled);
    /// <summary>
    /// The name key must appear before the first closing brace of the createSlice object.
    /// </summary>
    private static readonly Regex ReduxSlice = new(
        @"createSlice\s*\(\s*\{[^}]*?\bname\s*:\s*(['""`])(\w+)\1",
        RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex ReduxCreateStore = new(
        @"\b(?:export\s+)?const\s+(\w+)\s*=\s*createStore\s*\(",
        RegexOptions.Compiled);
    /// <summary>
    /// Captures the object body only up to its first closing brace.
    /// </summary>
    private static readonly Regex ReduxCombine = new(
        @"combineReducers\s*\(\s*\{([^}]*)\}",
        RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex ZustandStore = new(
        @"\b(?:export\s+)?const\s+(\w+)\s*=\s*create(?:<[^>]*>)?\s*[\(<]",
        RegexOptions.Compiled);
    private static readonly Regex JotaiAtom = new(
        @"\b(?:export\s+)?const\s+(\w+)\s*=\s*(?:atomWithStorage|atom)\s*(?:<[^>]*>)?\s*\(",
        RegexOptions.Compiled);
    /// <summary>
    /// Records the key string, not the variable it is assigned to.
    /// </summary>
    private static readonly Regex RecoilAtom = new(
        @"\b(?:atom|selector)\s*\(\s*\{[^}]*?\bkey\s*:\s*(['""`])([^'""`]+)\1",
        RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex ValtioProxy = new(
        @"\b(?:export\s+)?const\s+(\w+)\s*=\s*proxy\s*(?:<[^>]*>)?\s*\(",
        RegexOptions.Compiled);
    private static readonly Regex XstateMachine = new(
        @"\b(?:export\s+)?const\s+(\w+)\s*=\s*create(?:Machine|Actor)\s*\(",
        RegexOptions.Compiled);
    /// <summary>
    /// Any class in a file that mentions mobx is recorded as a store.
    /// </summary>
    private static readonly Regex MobxClass = new(@"\bclass\s+(\w+)", RegexOptions.Compiled);

    public bool Matches(NodeContext ctx) =>
        ctx.PackageJson.Contains("\"react\"", StringComparison.OrdinalIgnoreCase);

    /// <summary>React Native is checked first and owns its pages and components; React owns react-dom apps and Vite+React.</summary>
    private static readonly DepSignal[] Signals =
    [
        new("\"react-native\"", ProjectSurface.MobileUi, "React Native"),
        new("\"react\"", ProjectSurface.WebUi, "React")
    ];

    public void Contribute(NodeContext ctx, NodeModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.PackageJson, Signals, Confidence.High);

        // Surface signals are recorded in every mode; file scanning happens only in deep mode.
        if (!ctx.Deep) return;

        // Route keys compare case-insensitively, so "/Users Users" and "/users Users" count once,
        // while state keys are case-sensitive.
        var routed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stateSeen = new HashSet<string>(StringComparer.Ordinal);
        // Built once and reused for every file to resolve component source files.
        var byPath = ModuleBindings.ByPath(ctx.Files);

        foreach (var file in ctx.Files)
        {
            Routes(file, r.PageRoutes, routed, byPath);
            State(file, r.State, stateSeen);
        }
    }

    private static void Routes(SourceFile file, List<PageRoute> into, HashSet<string> seen,
        IReadOnlyDictionary<string, SourceFile> byPath)
    {
        var src = file.Text;
        // Early exit only; Add checks the cap again for each route.
        if (into.Count >= Cap) return;

        foreach (Match m in JsxRoute.Matches(src))
        {
            // The el group is empty and marks the position just after element={, so its Index is
            // where BracedExpression starts reading; the component= form instead takes a bare
            // word, with or without a brace.
            var element = m.Groups["el"];
            var component = element.Success
                ? PageComponent(BracedExpression(src, element.Index))
                : m.Groups["comp"].Value;
            Add(into, seen, RouteText.RoutePath(m.Groups["path"].Value), component, file, byPath);
        }

        foreach (Match m in ObjPath.Matches(src))
        {
            // Looks at most 160 characters past the path literal and cuts at the next "path", so
            // in { path: "users", element: <Users/>, children: [{ path: "new", element: <New/> }]
            // } the first route pairs only with Users.
            var tail = src.Substring(m.Index + m.Length, Math.Min(160, src.Length - m.Index - m.Length));
            var cut = tail.IndexOf("path", 1, StringComparison.Ordinal);
            if (cut > 0) tail = tail.Substring(0, cut);
            var el = ObjElement.Match(tail);
            // Object-form paths with no element inside the window are skipped.
            if (el is null || !el.Success) continue;
            Add(into, seen, RouteText.RoutePath(m.Groups["path"].Value),
                PageComponent(tail.Substring(el.Index + el.Length)), file, byPath);
        }
    }

    /// <summary>The page component named in <c>&lt;Layout&gt;&lt;Children /&gt;&lt;/Layout&gt;</c> — the last capitalized tag in the element expression.</summary>
    private static string PageComponent(string element)
    {
        // For <Suspense fallback={<Spinner />}><UsersPage /></Suspense> the fallback is blanked,
        // leaving Suspense then UsersPage, so UsersPage is returned; closing tags never match
        // because a slash follows the angle bracket.
        var flat = AttributeExpression.Replace(element, " ");
        string? last = null;
        foreach (Match t in JsxTag.Matches(flat)) last = t.Groups[1].Value;
        // An empty result makes Add drop the route.
        return last ?? string.Empty;
    }

    /// <summary>
    /// start points just past an opening brace, so depth begins at 1 and the text up to the
    /// matching close is returned; for &lt;A x={1} /&gt;} depth goes to 2 and back to 1, and the
    /// final brace returns &lt;A x={1} /&gt;. With no match within cap characters, the text up to
    /// the cap is returned.
    /// </summary>
    private static string BracedExpression(string src, int start, int cap = 400)
    {
        var depth = 1;
        var end = Math.Min(src.Length, start + cap);
        for (var i = start; i < end; i++)
        {
            if (src[i] == '{') depth++;
            else if (src[i] == '}' && --depth == 0) return src.Substring(start, i - start);
        }
        return src.Substring(start, end - start);
    }

    private static void Add(List<PageRoute> into, HashSet<string> seen, string path,
        string component, SourceFile router, IReadOnlyDictionary<string, SourceFile> byPath)
    {
        // Drops routes with no component and repeats of the same path and component pair.
        if (into.Count >= Cap || component.Length == 0 || !seen.Add(path + " " + component)) return;
        // ComponentFile comes from ModuleBindings.SourceOf, called with the router file, the
        // component name and the byPath table.
        into.Add(new PageRoute(path, component, "React Router", router.Path)
        {
            Origin = PageRouteOrigin.RouteTable,
            ComponentFile = ModuleBindings.SourceOf(router, component, byPath),
        });
    }

    /// <summary>Redux slices, stores, atoms, contexts, state machines, reactive classes, hooks — one catalog.</summary>
    private static void State(SourceFile file, List<StateArtifact> into, HashSet<string> seen)
    {
        if (into.Count >= Cap) return;
        var src = file.Text;
        // Per-file set of names already recorded as stores; later atom, context or hook matches
        // with the same name in this file are skipped, so store scans must run first.
        var storeNames = new HashSet<string>(StringComparer.Ordinal);

        // Each library regex runs only when a substring check finds that library mentioned in the
        // file text.
        if (Has(src, "createSlice") || Has(src, "@reduxjs/toolkit"))
            foreach (Match m in ReduxSlice.Matches(src)) Store(into, seen, storeNames, m.Groups[2].Value, "Redux Toolkit", file);
        if (Has(src, "combineReducers") || Has(src, "createStore"))
        {
            foreach (Match m in ReduxCombine.Matches(src))
                foreach (var piece in m.Groups[1].Value.Split(','))
                {
                    // users: usersReducer yields users, shorthand posts stays posts, and a spread
                    // such as ...rest fails the identifier check.
                    var name = piece.Split(':')[0].Trim();
                    if (IsPlainIdentifier(name)) Store(into, seen, storeNames, name, "Redux", file);
                }
            foreach (Match m in ReduxCreateStore.Matches(src)) Store(into, seen, storeNames, m.Groups[1].Value, "Redux", file);
        }
        if (Has(src, "zustand"))
            foreach (Match m in ZustandStore.Matches(src)) Store(into, seen, storeNames, m.Groups[1].Value, "Zustand", file);
        if (Has(src, "jotai"))
            foreach (Match m in JotaiAtom.Matches(src)) AddState(into, seen, "atom", m.Groups[1].Value, "Jotai", file, storeNames);
        if (Has(src, "recoil"))
            foreach (Match m in RecoilAtom.Matches(src)) AddState(into, seen, "atom", m.Groups[2].Value, "Recoil", file, storeNames);
        if (Has(src, "valtio"))
            foreach (Match m in ValtioProxy.Matches(src)) Store(into, seen, storeNames, m.Groups[1].Value, "Valtio", file);
        if (Has(src, "xstate"))
            foreach (Match m in XstateMachine.Matches(src)) Store(into, seen, storeNames, m.Groups[1].Value, "XState", file);
        if (Has(src, "mobx"))
            foreach (Match m in MobxClass.Matches(src)) Store(into, seen, storeNames, m.Groups[1].Value, "MobX", file);
        // Contexts and hooks are looked for in every file, with no library check.
        foreach (Match m in CreateContext.Matches(src)) AddState(into, seen, "context", m.Groups[1].Value, "React", file, storeNames);
        foreach (Match m in HookFn.Matches(src)) AddState(into, seen, "hook", m.Groups[1].Value, "React", file, storeNames);
        // With Valtio, const useCounter = proxy(...) is stored first, so the hook match for
        // useCounter is skipped.
        foreach (Match m in HookConst.Matches(src)) AddState(into, seen, "hook", m.Groups[1].Value, "React", file, storeNames);
    }

    private static void Store(List<StateArtifact> into, HashSet<string> seen, HashSet<string> storeNames,
        string name, string library, SourceFile file)
    {
        // The name is registered first and force bypasses the storeNames check, so a store does
        // not suppress itself.
        storeNames.Add(name);
        AddState(into, seen, "store", name, library, file, storeNames, force: true);
    }

    private static void AddState(List<StateArtifact> into, HashSet<string> seen, string kind, string name,
        string library, SourceFile file, HashSet<string> storeNames, bool force = false)
    {
        if (into.Count >= Cap || string.IsNullOrEmpty(name)) return;
        if (!force && storeNames.Contains(name)) return;
        // The key includes kind and file path, so one name in several files gives several entries.
        if (!seen.Add(kind + "|" + name + "|" + file.Path)) return;
        into.Add(new StateArtifact(kind, name, library, file.Path));
    }

    private static bool Has(string src, string needle) => src.Contains(needle, StringComparison.Ordinal);

    /// <summary>
    /// Accepts names starting with a letter, $ or _, followed only by letters, digits, $ or _;
    /// char.IsLetter also accepts non-ASCII letters.
    /// </summary>
    private static bool IsPlainIdentifier(string s) =>
        s.Length > 0 && (char.IsLetter(s[0]) || s[0] == '$' || s[0] == '_') && s.All(c =>
            char.IsLetterOrDigit(c) || c == '$' || c == '_');

    /// <summary>
    /// Fixed lists of class-component lifecycle method names, component file extensions, and entry
    /// and router file paths.
    /// </summary>
    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        LifecycleMethods = new[]
        {
            "render", "componentDidMount", "componentWillUnmount", "componentDidUpdate",
            "shouldComponentUpdate", "getDerivedStateFromProps", "getSnapshotBeforeUpdate", "componentDidCatch",
        },
        ComponentFileExtensions = new[] { ".tsx", ".jsx" },
        EntryFiles = new[] { "/main.tsx", "/main.jsx", "/main.ts", "/main.js", "/src/index.tsx", "/src/index.jsx", "/src/index.ts", "/src/index.js", "/index.html" },
        RouterFiles = new[] { "/routes.tsx", "/routes.jsx", "/router.tsx", "/router.jsx", "/AppRouter.tsx", "/AppRouter.jsx" },
    };
}
