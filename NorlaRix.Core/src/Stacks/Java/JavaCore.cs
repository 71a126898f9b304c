using NorlaRix.Core.Models;


namespace NorlaRix.Core.Stacks.Java;

/// <summary>
/// One framework's contribution to the Java report: the feature detector accumulates
/// into <see cref="Surfaces"/> (and adds its <see cref="Endpoint"/>s / <see cref="MiddlewareInfo"/>),
/// and the detector assembles the final report from these. Each Java framework module
/// (Spring, Quarkus, Micronaut, Jakarta, Desktop) fills one of these.
/// </summary>
internal sealed class JavaModuleResult
{
    /// <summary>
    /// Shared by every matching module within one Detect call, so surfaces from several frameworks
    /// accumulate in one place.
    /// </summary>
    public SurfaceAccumulator Surfaces { get; } = new();
    public List<Endpoint> Endpoints { get; } = new();
    public List<MiddlewareInfo> Middleware { get; } = new();
    /// <summary>
    /// May hold duplicates by name across modules; the detector keeps the first entity per name.
    /// </summary>
    public List<DataEntity> Entities { get; } = new();
}

/// <summary>
/// A single Java framework's own answer. Java is split so adding a framework means
/// writing one of these, not editing a gigantic detector.
/// </summary>
internal interface IJavaModule
{
    /// <summary>Whether this framework is in play — decided by its own signals.</summary>
    bool Matches(JavaContext ctx);

    /// <summary>Adds this framework's surfaces, endpoints, middleware and entities to the result.</summary>
    void Contribute(JavaContext ctx, JavaModuleResult result);

    /// <summary>
    /// Annotations this framework dispatches on themselves; the generic inventory no
    /// longer mines them.
    /// </summary>
    IReadOnlyCollection<string> DispatchedMarkers => [];

    /// <summary>Recognition basenames for the blast-radius seam criteria this framework implements.</summary>
    InfraSeams Seams => InfraSeams.None;

    /// <summary>Non-pivot methods this framework still uses; merged with the generic pool,
    /// since one repo hosts several.</summary>
    IReadOnlyCollection<string> NonPivotMethods => [];

    /// <summary>Genuine JVM stdlib method names, scoped to the Java modules.</summary>
    IReadOnlyCollection<string> StdlibMethods => [];

    /// <summary>Java language surface (collections, enums, concurrency, reflection, etc.).</summary>
    FrameworkEntryPoints EntryPoints => FrameworkEntryPoints.None;

    /// <summary>Markup / template-engine vocabulary (Thymeleaf, Freemarker, Velocity).</summary>
    MarkupVocabulary Markup => MarkupVocabulary.None;

    /// <summary>Declarative-reference vocabulary (Spring XML bean classes, MyBatis type/class attrs).</summary>
    ReferenceVocabulary References => ReferenceVocabulary.None;
}

/// <summary>
/// Static class-level annotations and base types → symbol role.
/// </summary>
internal static class JavaRoleCatalog
{
    /// <summary>
    /// Keys are simple annotation names without "@" or package, matched case-sensitively, so
    /// "restController" maps to nothing. "Path" maps to Controller because JAX-RS resources carry
    /// it at class level.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, SymbolRole> AnnotationRoles =
        new Dictionary<string, SymbolRole>(StringComparer.Ordinal)
        {
            ["RestController"] = SymbolRole.Controller, ["Controller"] = SymbolRole.Controller,
            ["RequestMapping"] = SymbolRole.Controller, ["Path"] = SymbolRole.Controller,
            ["Service"] = SymbolRole.Service,
            ["Repository"] = SymbolRole.Repository, ["Mapper"] = SymbolRole.Repository,
            ["Entity"] = SymbolRole.Entity, ["Table"] = SymbolRole.Entity,
            ["Document"] = SymbolRole.Entity, ["MappedSuperclass"] = SymbolRole.Entity, ["Embeddable"] = SymbolRole.Entity,
            ["ControllerAdvice"] = SymbolRole.Middleware, ["RestControllerAdvice"] = SymbolRole.Middleware,
            ["Aspect"] = SymbolRole.Middleware, ["WebFilter"] = SymbolRole.Middleware,
            ["SpringBootApplication"] = SymbolRole.Entry,
            ["Configuration"] = SymbolRole.Lifecycle, ["EnableAutoConfiguration"] = SymbolRole.Lifecycle,
            ["MapperScan"] = SymbolRole.Lifecycle,
        };

    /// <summary>
    /// Base type simple names to role, also case-sensitive; interfaces and abstract classes are
    /// listed together since both appear as bases.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, SymbolRole> BaseRoles =
        new Dictionary<string, SymbolRole>(StringComparer.Ordinal)
        {
            ["JpaRepository"] = SymbolRole.Repository, ["CrudRepository"] = SymbolRole.Repository,
            ["PagingAndSortingRepository"] = SymbolRole.Repository, ["MongoRepository"] = SymbolRole.Repository,
            ["ReactiveCrudRepository"] = SymbolRole.Repository, ["JpaSpecificationExecutor"] = SymbolRole.Repository,
            ["ElasticsearchRepository"] = SymbolRole.Repository,
            ["HandlerInterceptor"] = SymbolRole.Middleware, ["HandlerInterceptorAdapter"] = SymbolRole.Middleware,
            ["OncePerRequestFilter"] = SymbolRole.Middleware, ["GenericFilterBean"] = SymbolRole.Middleware,
            ["WebMvcConfigurer"] = SymbolRole.Lifecycle, ["WebSecurityConfigurerAdapter"] = SymbolRole.Lifecycle,
            ["CommandLineRunner"] = SymbolRole.Lifecycle, ["ApplicationRunner"] = SymbolRole.Lifecycle,
        };
}
