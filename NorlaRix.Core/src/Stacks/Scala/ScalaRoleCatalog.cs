/*
 * Maps the simple names of well-known Scala library base types to the SymbolRole a declaration
 * gets. Entries are grouped by family: web controllers, routers and filters; Slick and Quill
 * tables and repositories; Akka actors and stream stages; application entry points; application
 * loading and dependency-injection wiring; and ScalaFX applications.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Scala;

/// <summary>
/// Scala base-type classifications shared across modules: what an extends
/// edge to one of these bases classifies a declaration as.
/// </summary>
internal static class ScalaRoleCatalog
{
    /// <summary>
    /// Lookups are ordinal and therefore case-sensitive, so "Controller" hits while "controller"
    /// misses. Keys are bare simple names, so a qualified name such as
    /// "play.api.mvc.BaseController" finds nothing unless the package is stripped first. All
    /// frameworks share one key space and each key holds a single role: "Router" is Routing and
    /// "Filter" is Middleware whichever library declared the base. Because this is a collection
    /// initializer, adding a key that already exists throws when the type initializes.
    /// </summary>
    public static readonly
        IReadOnlyDictionary<string, SymbolRole> BaseRoles = new Dictionary<string, SymbolRole>(StringComparer.Ordinal)
        {
            // Play, http4s, Akka HTTP, Scalatra
            ["BaseController"] = SymbolRole.Controller,
            ["AbstractController"] = SymbolRole.Controller,
            ["InjectedController"] = SymbolRole.Controller,
            ["Controller"] = SymbolRole.Controller,
            ["BaseControllerHelpers"] = SymbolRole.Controller,
            ["Http4sDsl"] = SymbolRole.Controller,
            ["Directives"] = SymbolRole.Controller,
            ["HttpApp"] = SymbolRole.Controller,
            ["ScalatraServlet"] = SymbolRole.Controller,
            ["ScalatraBase"] = SymbolRole.Controller,
            ["HttpController"] = SymbolRole.Controller,
            ["SimpleRouter"] = SymbolRole.Routing,
            ["Router"] = SymbolRole.Routing,
            ["GeneratedRouter"] = SymbolRole.Routing,
            ["Filter"] = SymbolRole.Middleware,
            ["EssentialFilter"] = SymbolRole.Middleware,
            ["HttpFilters"] = SymbolRole.Middleware,
            ["DefaultHttpFilters"] = SymbolRole.Middleware,
            ["ActionBuilder"] = SymbolRole.Middleware,
            ["ActionRefiner"] = SymbolRole.Middleware,
            ["ActionFilter"] = SymbolRole.Middleware,
            ["ActionTransformer"] = SymbolRole.Middleware,
            ["ScalatraFilter"] = SymbolRole.Middleware,
            ["HttpErrorHandler"] = SymbolRole.Middleware,
            ["HttpRequestHandler"] = SymbolRole.Middleware,
            // Slick / Quill
            ["Table"] = SymbolRole.Entity,
            ["TableQuery"] = SymbolRole.Repository,
            ["HasDatabaseConfig"] = SymbolRole.Repository,
            ["HasDatabaseConfigProvider"] = SymbolRole.Repository,
            ["SQLSyntaxSupport"] = SymbolRole.Repository,
            // Akka classic and typed actors, stream stages.
            ["Actor"] = SymbolRole.Service,
            ["AbstractActor"] = SymbolRole.Service,
            ["AbstractBehavior"] = SymbolRole.Service,
            ["GraphStage"] = SymbolRole.Service,
            // Application entry points.
            ["App"] = SymbolRole.Entry,
            ["IOApp"] = SymbolRole.Entry,
            ["ZIOAppDefault"] = SymbolRole.Entry,
            ["ScalatraBootstrap"] = SymbolRole.Entry,
            ["LifecycleAdapter"] = SymbolRole.Entry,
            // Application loading and dependency-injection wiring.
            ["ApplicationLoader"] = SymbolRole.Lifecycle,
            ["BuiltInComponentsFromContext"] = SymbolRole.Lifecycle,
            ["AbstractModule"] = SymbolRole.Lifecycle,
            ["GuiceApplicationLoader"] = SymbolRole.Lifecycle,
            // ScalaFX applications.
            ["JFXApp"] = SymbolRole.Component,
            ["JFXApp3"] = SymbolRole.Component,
        };
}
