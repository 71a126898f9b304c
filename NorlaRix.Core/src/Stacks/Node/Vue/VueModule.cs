/*
 * Recognizes Vue projects from a "vue" dependency in package.json and, on deep scans, extracts Vue
 * Router page routes and state artifacts from each file. Contribute builds one path-to-file index
 * up front and passes it, with per-call dedupe sets, into Routes and State for every file. Routes
 * reads a bounded text window after each path: literal to find its component. State records Pinia
 * and Vuex stores before provide keys and composables, so that names already seen as stores are
 * not reported again as composables.
 */
using System.Text.RegularExpressions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Node.Vue;
internal sealed class VueModule : INodeModule
{
    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        LifecycleMethods = ["setup", "created", "mounted", "updated", "unmounted", "beforeCreate", "beforeMount",
            "beforeUpdate", "beforeUnmount", "destroyed", "beforeDestroy", "activated", "deactivated",
            "errorCaptured", "renderTracked", "renderTriggered"],
        ComponentFileExtensions = [".vue"],
        EntryFiles = ["/main.ts", "/main.js", "/index.html"],
        RouterFiles = ["/router/index.ts", "/router/index.js", "/router/index.tsx", "/router.ts", "/router.js"]
    };
    public MarkupVocabulary Markup { get; } = new() { BuiltInComponents = ["Transition", "TransitionGroup", "KeepAlive", "Suspense", "Teleport", "component", "slot", "template"] };

    /// <summary>
    /// Applies separately to the page-route list and the state list.
    /// </summary>
    private const int Cap = 300;

    public bool Matches(NodeContext ctx) =>
        ctx.PackageJson.Contains("\"vue\"", StringComparison.OrdinalIgnoreCase);

    public void Contribute(NodeContext ctx, NodeModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.PackageJson, Signals, Confidence.High);
        // Non-deep scans stop after the dependency signal.
        if (!ctx.Deep) return;
        var routeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keys are kind|name|file, compared case-sensitively, unlike route keys.
        var stateKeys = new HashSet<string>(StringComparer.Ordinal);
        // Path → file index, so a lazy import or SFC-imported name resolves to its real file.
        var byPath = ModuleBindings.ByPath(ctx.Files);
        // Routes tests Cap once per file on entry, while AddState tests it before every add.
        foreach (var file in ctx.Files) { Routes(file, r.PageRoutes, routeKeys, byPath); State(file, r.State, stateKeys); }
    }

    /// <summary>Vue Router records: <c>{ path, name, component }</c>, incl. <c>children</c>.
    /// <c>component:</c> may be <c>() => import('…')</c> (lazy — bound to its file) or a
    /// SFC-imported name (bound through the file's imports).</summary>
    private static void Routes(SourceFile file, List<PageRoute> into, HashSet<string> seen, IReadOnlyDictionary<string, SourceFile> byPath)
    {
        string text = file.Text;
        if (into.Count >= Cap || !text.Contains("path:", StringComparison.Ordinal)) return;
        foreach (Match m in ObjPath.Matches(text))
        {
            // At most 160 characters after the path literal are searched; Math.Min keeps the
            // Substring inside the text near its end.
            string window = text.Substring(m.Index + m.Length, Math.Min(160, text.Length - m.Index - m.Length));
            int guard = window.IndexOf("path", 1, StringComparison.Ordinal);     // don't let one record swallow the next
            if (guard > 0) window = window[..guard];
            string? screen = null, componentPath = null;
            // A lazy import takes its screen name from the specifier's file name; otherwise a bare
            // identifier after component: is used.
            if (LazyImport.Match(window) is { Success: true } lazy)
            {
                string spec = lazy.Groups[2].Value;
                int slash = spec.LastIndexOf('/'), dot = spec.LastIndexOf('.');
                // Example: "../views/About.vue" gives slash 8 and dot 14, so "About";
                // "./pages/Home" has its last dot before the slash, so "Home".
                screen = dot > slash ? spec[(slash + 1)..dot] : spec[(slash + 1)..];
                componentPath = ModuleBindings.ResolveModule(file.Path, spec, byPath)?.Path;
            }
            else if (Component.Match(window) is { Success: true } cm)
            {
                screen = cm.Groups[1].Value;
                componentPath = ModuleBindings.SourceOf(file, screen, byPath);        // via the file's import of the SFC
            }
            // Null means neither pattern matched; empty arises from a specifier ending in a slash,
            // e.g. "./views/".
            if (screen is null or { Length: 0 }) continue;
            // Dedupe is on raw path plus screen, case-insensitive, so the same record found in two
            // files is added once.
            if (seen.Add(m.Groups["path"].Value + " " + screen))
                into.Add(new PageRoute(RouteText.RoutePath(m.Groups["path"].Value), screen, "Vue Router", file.Path)
                { Origin = PageRouteOrigin.RouteTable, ComponentFile = componentPath });
        }
    }

    /// <summary>Pinia + Vuex stores, provide keys and composables. A name already
    /// reported as a store is not reported again as a composable.</summary>
    private static void State(SourceFile file, List<StateArtifact> into, HashSet<string> seen)
    {
        if (into.Count >= Cap) return;
        string text = file.Text;
        // Local to this file, so store names suppress composables only within the same file.
        var storeNames = new HashSet<string>(StringComparer.Ordinal);
        if (text.Contains("defineStore", StringComparison.Ordinal))
        {
            foreach (Match m in PiniaVar.Matches(text)) storeNames.Add(m.Groups[1].Value);   // const useXStore = defineStore
            foreach (Match m in PiniaStore.Matches(text)) Store(into, seen, storeNames, m.Groups[2].Value, "Pinia", file);
        }
        // Both words must appear; a file calling createStore without the text vuex is not scanned
        // for Vuex stores.
        if (text.Contains("createStore", StringComparison.Ordinal) && text.Contains("vuex", StringComparison.Ordinal))
            foreach (Match m in VuexStore.Matches(text)) Store(into, seen, storeNames, m.Groups[1].Value, "Vuex", file);

        foreach (Match m in Provide.Matches(text))
            AddState(into, seen, "provider", m.Groups[2].Value, "Vue", file, storeNames);

        // Runs after the store passes, so e.g. const useCartStore = defineStore(...) has already
        // put useCartStore into storeNames through PiniaVar and is not also listed as a
        // composable.
        foreach (Match m in ComposableFn.Matches(text)) AddState(into, seen, "composable", m.Groups[1].Value, "Vue", file, storeNames);
        foreach (Match m in ComposableConst.Matches(text)) AddState(into, seen, "composable", m.Groups[1].Value, "Vue", file, storeNames);
    }

    private static void Store(List<StateArtifact> into, HashSet<string> seen, HashSet<string> storeNames, string name, string library, SourceFile file)
    {
        storeNames.Add(name);   // a store is never also reported as a composable
        AddState(into, seen, "store", name, library, file, storeNames, force: true);
    }

    private static void AddState(List<StateArtifact> into, HashSet<string> seen, string kind, string name, string library,
                                 SourceFile file, HashSet<string> storeNames, bool force = false)
    {
        // force lets a store through even though Store has just put its name into storeNames;
        // empty names are always dropped.
        if (into.Count >= Cap || string.IsNullOrEmpty(name) || (!force && storeNames.Contains(name))) return;
        // Because the key includes kind and file, the same name as provider and composable, or in
        // two files, yields separate artifacts.
        if (seen.Add(kind + "|" + name + "|" + file.Path)) into.Add(new StateArtifact(kind, name, library, file.Path));
    }

    /// <summary>
    /// The backreference requires the same quote to close, e.g. path: '/users/:id' captures
    /// /users/:id.
    /// </summary>
    private static readonly Regex ObjPath = new(@"\bpath\s*:\s*(['""`])(?<path>[^'""`]*)\1", RegexOptions.Compiled);
    private static readonly Regex Component = new(@"\bcomponent\s*:\s*(\w+)", RegexOptions.Compiled);
    private static readonly Regex LazyImport = new(@"\bcomponent\s*:\s*\(\s*\)\s*=>\s*import\s*\(\s*(['""`])([^'""`]+)\1", RegexOptions.Compiled);
    /// <summary>
    /// Captures the store id string, e.g. defineStore('cart', ...) gives "cart", while PiniaVar
    /// captures the variable name instead.
    /// </summary>
    private static readonly Regex PiniaStore = new(@"defineStore\s*\(\s*(['""`])([\w-]+)\1", RegexOptions.Compiled);
    private static readonly Regex PiniaVar = new(@"\b(?:export\s+)?const\s+(\w+)\s*=\s*defineStore\b", RegexOptions.Compiled);
    private static readonly Regex VuexStore = new(@"\b(?:export\s+)?const\s+(\w+)\s*=\s*createStore\s*\(", RegexOptions.Compiled);
    private static readonly Regex Provide = new(@"\bprovide\s*\(\s*(['""`])(\w+)\1", RegexOptions.Compiled);
    // Composables: `export function useX(` and `const useX = …` that is not a create/createStore call.
    private static readonly Regex ComposableFn = new(@"\bexport\s+(?:default\s+)?(?:async\s+)?function\s+(use[A-Z]\w*)\s*\(", RegexOptions.Compiled);
    private static readonly Regex ComposableConst = new(@"\b(?:export\s+)?const\s+(use[A-Z]\w*)\s*=\s*(?!create\b|createStore\b)", RegexOptions.Compiled);

    private static readonly DepSignal[] Signals = [new("\"vue\"", ProjectSurface.WebUi, "Vue")];
}
