/*
 * Reports Spring usage for a Java repository. Matches reads only the build manifest text.
 * Contribute always turns manifest dependencies into surfaces. Only in deep mode does it then scan
 * parsed types for controller and Feign annotations, hand the controllers to SpringRoutes, and
 * classify request-wrapping types as middleware. DispatchedMarkers and Seams are fixed
 * declarations read by the Java detector.
 */
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks.Java;

namespace NorlaRix.Core.Stacks.Java.Spring;

/// <summary>
/// Spring Boot. Matches on real Spring dependencies, then claims
/// <c>@RestController</c>/<c>@FeignClient</c> for the surfaces the generic jar scan
/// can't see and extracts the routes they declare.
/// </summary>
internal sealed class SpringModule : IJavaModule
{
    /// <summary>
    /// Each entry pairs a dependency fragment with the surface it implies and an optional display
    /// name, and all entries are evaluated at high confidence.
    /// </summary>
    private static readonly DepSignal[] Signals =
    [
        new("spring-boot-starter-thymeleaf", ProjectSurface.WebUi, "Thymeleaf"),
        new("spring-boot-starter-webflux", ProjectSurface.ApiServer, "Spring WebFlux"),
        new("spring-boot-starter-web", ProjectSurface.ApiServer, "Spring Web"),
        new("spring-cloud-starter-openfeign", ProjectSurface.ApiClient, "OpenFeign"),
        new("spring-boot-starter-data-jpa", ProjectSurface.Database, "Spring Data JPA"),
        new("spring-boot-starter-data-mongodb", ProjectSurface.Database, "MongoDB"),
        new("spring-boot-starter-data-redis", ProjectSurface.Cache, "Redis"),
        new("spring-kafka", ProjectSurface.MessageQueue, "Kafka"),
        new("spring-boot-starter-amqp", ProjectSurface.MessageQueue, "RabbitMQ"),
        new("spring-cloud-stream", ProjectSurface.MessageQueue),
        new("spring-boot-starter-security", ProjectSurface.Auth, "Spring Security"),
        new("spring-security", ProjectSurface.Auth, "Spring Security"),
        new("spring-boot-starter-quartz", ProjectSurface.Jobs, "Quartz"),
        new("spring-batch", ProjectSurface.Jobs, "Spring Batch"),
        new("spring-shell", ProjectSurface.Cli),
        // The framework itself: named, without claiming a surface.
        new("spring-boot", ProjectSurface.None, "Spring Boot"),
    ];

    /// <summary>
    /// Case-insensitive substring tests on the whole manifest, so any artifact or group containing
    /// one of the three fragments is enough.
    /// </summary>
    public bool Matches(JavaContext ctx) =>
        ctx.Manifest.Contains("spring-boot", StringComparison.OrdinalIgnoreCase)
        || ctx.Manifest.Contains("springframework", StringComparison.OrdinalIgnoreCase)
        || ctx.Manifest.Contains("spring-cloud", StringComparison.OrdinalIgnoreCase);

    public void Contribute(JavaContext ctx, JavaModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);

        // Everything below needs parsed type shapes, so a shallow scan reports only the
        // manifest-derived surfaces.
        if (!ctx.Deep) return;

        // Built once as a list because it both gates the ApiServer evidence and feeds route
        // extraction.
        var controllers = ctx.Types.Where(IsController).ToList();
        if (controllers.Count > 0)
            r.Surfaces.Add(ProjectSurface.ApiServer, Confidence.High, "@RestController / @RequestMapping");
        if (StackSignal.AnyAnnotation(ctx.Types, "FeignClient"))
            r.Surfaces.Add(ProjectSurface.ApiClient, Confidence.High, "@FeignClient");

        // Routes come only from the controllers found above. ctx.Types supplies the method shapes,
        // which are paired with a controller by file path.
        var endpoints = SpringRoutes.Extract(controllers, ctx.Types).ToList();
        r.Endpoints.AddRange(endpoints);
        // ApiServer can be added twice, once for the annotations and once here with a count as
        // evidence. For example, 1 gives "1 endpoint" and 3 gives "3 endpoints".
        if (endpoints.Count > 0)
            r.Surfaces.Add(ProjectSurface.ApiServer, Confidence.High, $"{endpoints.Count} endpoint{(endpoints.Count == 1 ? "" : "s")}");

        // Things that wrap every request: controller advice, interceptors, filters.
        foreach (var t in ctx.Types)
        {
            // Every Java type is checked, not only controllers, and each type yields at most one
            // entry.
            string? scope = MiddlewareScope(t);
            if (scope != null) r.Middleware.Add(new MiddlewareInfo(t.Name, scope, "Spring", t.FilePath));
        }
    }

    private static string? MiddlewareScope(TypeShape t)
    {
        // Order matters: a class that is both advice and an interceptor is reported as advice.
        if (t.Annotations.Any(a => a is "ControllerAdvice" or "RestControllerAdvice")) return "advice";
        if (Extends(t, "HandlerInterceptor", "HandlerInterceptorAdapter", "AsyncHandlerInterceptor")) return "interceptor";
        // A @WebFilter annotation alone is enough, even without a filter base type.
        if (Extends(t, "OncePerRequestFilter", "GenericFilterBean", "Filter", "WebFilter", "AbstractAuthenticationProcessingFilter")
            || t.Annotations.Contains("WebFilter")) return "filter";
        return null;
    }

    // Match the SIMPLE base name, so a qualified or generic base (`a.b.Filter`, `Base<T>`)
    // still matches.
    private static bool Extends(TypeShape t, params string[] names)
        => t.BaseTypes.Any(b => names.Contains(SimpleBase(b)));

    /// <summary>
    /// Cuts generic arguments before looking for the last dot, so a dot inside a type argument is
    /// never used. For example, "a.b.Repo&lt;x.Y&gt;" becomes "a.b.Repo" and returns "Repo", while
    /// "Filter" comes back unchanged.
    /// </summary>
    private static string SimpleBase(string written)
    {
        string raw = written;
        int lt = raw.IndexOf('<');
        if (lt >= 0) raw = raw[..lt];
        int dot = raw.LastIndexOf('.');
        return (dot < 0 ? raw : raw[(dot + 1)..]).Trim();
    }

    /// <summary>
    /// Adds GraphQlController to the names in the ApiAnnotations seam, so those classes also feed
    /// route extraction.
    /// </summary>
    private static bool IsController(TypeShape t)
        => t.Annotations.Any(a => a is "RestController" or "Controller" or "RequestMapping" or "RestResource" or "GraphQlController");

    // Spring's dispatched set is broader than whole-class routing: it adds the
    // per-method annotations of Kafka/Rabbit/JMS listeners, event handlers, and
    // @ExceptionHandler/@ModelAttribute/@InitBinder.
    public IReadOnlyCollection<string> DispatchedMarkers { get; } =
    [
        "RestController", "Controller", "RequestMapping",
        "GetMapping", "PostMapping", "PutMapping", "DeleteMapping", "PatchMapping",
        "KafkaListener", "RabbitListener", "JmsListener", "StreamListener", "SqsListener", "EventListener",
        "Bean", "MessageMapping", "ExceptionHandler", "ModelAttribute", "InitBinder",
    ];

    /// <summary>
    /// Recognition basenames grouped by seam criterion, which the Java detector collects from every
    /// module.
    /// </summary>
    public InfraSeams Seams { get; } = new()
    {
        DbBases = ["JpaRepository", "CrudRepository", "PagingAndSortingRepository",
            "MongoRepository", "ReactiveCrudRepository", "JpaSpecificationExecutor"],
        ApiAnnotations = ["RestController", "Controller", "RequestMapping", "RestResource"],
        AuthAnnotations = ["PreAuthorize", "PostAuthorize", "Secured", "RolesAllowed",
            "EnableWebSecurity", "EnableGlobalMethodSecurity", "EnableMethodSecurity"],
        AuthBases = ["WebSecurityConfigurerAdapter"],
        QueueTypes = ["KafkaTemplate", "RabbitTemplate"],
        QueueAnnotations = ["KafkaListener", "RabbitListener", "StreamListener", "JmsListener", "SqsListener"],
        CacheTypes = ["RedisTemplate", "StringRedisTemplate", "ReactiveRedisTemplate"],
        CacheAnnotations = ["Cacheable", "CachePut", "CacheEvict", "EnableCaching"],
        JobAnnotations = ["Scheduled", "EnableScheduling"],
    };
}
