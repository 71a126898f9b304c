using System.Text.RegularExpressions;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks.Php;

namespace NorlaRix.Core.Stacks.Php.Symfony;

/// <summary>Symfony: Symfony/API Platform routes from annotations/attributes with their route verbs, event-subscriber middleware, and the workers (message handlers as Jobs, console commands) through <see cref="PhpWorkers"/>. Gated on its own framework deps rather than the generic <c>Any("*.php")</c> predicate, so it does not fire on plain wordpress.</summary>
internal sealed class SymfonyModule : IPhpModule
{
    /// <summary>
    /// This limit bounds endpoints from both the AST pass and the annotation pass, because they
    /// share one list and one seen-set.
    /// </summary>
    private const int Cap = 300;

    /// <summary>
    /// Only the quoted first argument is captured, so annotation routes carry no verb and are
    /// recorded as ANY.
    /// </summary>
    private static readonly Regex Annotation = new(@"@Route\(\s*(['""])(?<path>[^'""]+)\1", RegexOptions.Compiled);
    /// <summary>
    /// The pattern is textual and can span lines up to the class's opening brace; a subscriber
    /// whose interface is named only through an alias is not matched.
    /// </summary>
    private static readonly Regex Subscriber = new(@"class\s+(\w+)[^{]*\bimplements\b[^{]*\bEventSubscriberInterface\b", RegexOptions.Compiled);

    private static readonly PhpWorkers.Vocabulary Workers = new()
    {
        JobBases = ["MessageHandlerInterface", "MessageSubscriberInterface"],
        JobAttributes = ["AsMessageHandler", "AsScheduledTask"],
        CommandBases = ["Command"],
        CommandAttributes = ["AsCommand"],
    };

    private static readonly DepSignal[] Signals =
    [
        new("symfony/framework-bundle", ProjectSurface.WebUi | ProjectSurface.ApiServer, "Symfony"),
        new("symfony/runtime", ProjectSurface.ApiServer, "Symfony"),
        new("api-platform/core", ProjectSurface.ApiServer, "API Platform"),
    ];

    /// <summary>
    /// The module matches on a plain substring of the Composer text, the same three package names
    /// as Signals, so a mention anywhere in the manifest counts.
    /// </summary>
    public bool Matches(PhpContext ctx) =>
        ctx.Composer.Contains("symfony/framework-bundle", StringComparison.OrdinalIgnoreCase) ||
        ctx.Composer.Contains("symfony/runtime", StringComparison.OrdinalIgnoreCase) ||
        ctx.Composer.Contains("api-platform/core", StringComparison.OrdinalIgnoreCase);

    public MarkupVocabulary Markup { get; } = new() { TemplateSuffixes = [".twig"] };

    public ReferenceVocabulary References { get; } = new() { ViewRenderCalls = ["render", "renderView"] };

    public IReadOnlyCollection<string> DispatchedMarkers { get; } =
        ["Route", "AsEventListener", "AsMessageHandler", "AsCommand", "AsController", "AsScheduledTask"];

    /// <summary>Infrastructure seams: the <c>MessageHandlerInterface</c> variants and handler attributes as jobs, the message bus as the queue type.</summary>
    public InfraSeams Seams { get; } = new()
    {
        JobBases = ["MessageHandlerInterface", "MessageSubscriberInterface"],
        JobAnnotations = ["AsMessageHandler", "AsScheduledTask"],
        QueueTypes = ["MessageBusInterface"],
    };

    public ConfigVocabulary Config { get; } = ConfigVocabulary.None;

    public void Contribute(PhpContext ctx, PhpModuleResult r)
    {
        // Dependency signals are evaluated even on a shallow scan; everything below needs the deep
        // file and AST data.
        StackSignal.EvalDeps(r.Surfaces, ctx.Composer, Signals, Confidence.High);
        if (!ctx.Deep) { return; }
        PhpWorkers.Detect(ctx, r, Workers);
        var seenRoutes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The AST routes run first and fill the shared seen-set, so an annotation with the same
        // verb and path is not added again.
        RoutesFromAst(ctx.Types, r.Endpoints, seenRoutes);
        // Annotation routes and event subscribers share one pass over the handed files.
        var seenSubscribers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ScannedFile f in ctx.Files)
        {
            string text = f.Text;

            // Annotation routes (`@Route(...)`) have no AST decorator, so the
            // regex runs only against the files that mention one.
            if (r.Endpoints.Count < Cap && text.Contains("@Route(", StringComparison.Ordinal))
            {
                foreach (Match m in Annotation.Matches(text))
                {
                    RouteText.AddEndpoint(r.Endpoints, seenRoutes, Cap, "ANY", RouteText.RoutePath(m.Groups["path"].Value),
                        "(annotation)", f.Path, EndpointOrigin.Handler);
                }
            }

            // Event subscribers — as middleware/listener pipeline.
            foreach (Match m in Subscriber.Matches(text))
            {
                // The same subscriber class name across files counts once, matched
                // case-insensitively; subscribers are capped at 200 independently of the route
                // cap.
                if (seenSubscribers.Add(m.Groups[1].Value) && r.Middleware.Count < 200)
                {
                    r.Middleware.Add(new MiddlewareInfo(m.Groups[1].Value, "subscriber", "Symfony", f.Path));
                }
            }
        }
    }

    /// <summary>Attribute routes off grammar shapes: a class-level <c>#[Route]</c> gives the controller-class prefix, each <c>#[Route]</c> method an endpoint under it, HTTP verbs from <c>methods: [...]</c> (ANY when absent); the path is the positional argument, else <c>path</c>, else <c>value</c>.</summary>
    private static void RoutesFromAst(IReadOnlyList<TypeShape> types, List<Endpoint> into, HashSet<string> seen)
    {
        // The prefix is keyed by file path, not by class name, so with several routed classes in
        // one file only the first class's prefix applies to every method in that file.
        var classPrefix = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (TypeShape t in types.Where(t => t.Kind == SymbolKind.Class))
        {
            DecoratorShape? route = t.Decorators.FirstOrDefault(d => RouteText.SimpleName(d.Name) == "Route");
            if (route is not null && !classPrefix.ContainsKey(t.FilePath))
            {
                classPrefix[t.FilePath] = RoutePathOf(route);
            }
        }
        // Methods in test files are skipped, but the class prefixes above are collected from test
        // files too.
        foreach (TypeShape m in types.Where(t => t.Kind == SymbolKind.Method && !TestFiles.IsTest(t.FilePath)))
        {
            if (into.Count >= Cap) { return; }
            string prefix = classPrefix.GetValueOrDefault(m.FilePath, string.Empty);
            foreach (DecoratorShape d in m.Decorators.Where(d => RouteText.SimpleName(d.Name) == "Route"))
            {
                string path = RouteText.Combine(prefix, RoutePathOf(d));
                var methods = d.NamedStrings("methods");
                // Listed methods go through RouteText.HttpVerbs, so methods: ['GET','POST']
                // produces two endpoints with the same path.
                IEnumerable<string> verbs = methods.Count > 0 ? RouteText.HttpVerbs(string.Join(",", methods)) : ["ANY"];
                foreach (string verb in verbs)
                {
                    RouteText.AddEndpoint(into, seen, Cap, verb, path, m.Name, m.FilePath, EndpointOrigin.Handler);
                }
            }
        }
    }

    /// <summary>
    /// A route with no path argument yields an empty path, which Combine joins with the class
    /// prefix.
    /// </summary>
    private static string RoutePathOf(DecoratorShape d) =>
        d.PositionalString ?? d.NamedStrings("path").FirstOrDefault() ?? d.NamedStrings("value").FirstOrDefault() ?? string.Empty;
}
