/*
 * Covers JVM stacks that have no dedicated module. Matches accepts every context, so Contribute
 * always adds surfaces from a broad dependency table and from .jsp files. On deep passes it also
 * adds database and CLI surfaces from annotations or repository base types, and extracts JPA
 * entities. The other properties are fixed name lists with no per-call state: dispatched lifecycle
 * annotations, infrastructure seam types, Android lifecycle entry points, and stdlib method names.
 */
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks.Java.Quarkus;

namespace NorlaRix.Core.Stacks.Java.Generic;

/// <summary>
/// The breadth pass for stacks without their own identity: Jakarta EE/Java EE,
/// servlet rendering, plus the cross-version dependencies and stdlib noise
/// every JVM shares.
/// </summary>
internal sealed class GenericJavaModule : IJavaModule
{
    // JPA entity shapes (Entity/Column plus relation annotations).
    private static readonly System.Collections.Generic.IReadOnlySet<string> EntityMarkers =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal) { "Entity" };
    private static readonly System.Collections.Generic.IReadOnlySet<string> ColumnMarkers =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        { "Column", "Id", "EmbeddedId" };
    /// <summary>
    /// Keys are annotation simple names compared ordinally, so "onetomany" would not match; values
    /// are the relation labels passed to OrmEntities.Extract.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> RelationKinds =
        new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["OneToMany"] = "one-to-many",
            ["ManyToOne"] = "many-to-one",
            ["OneToOne"] = "one-to-one",
            ["ManyToMany"] = "many-to-many",
        };

    /// <summary>
    /// Grouped by surface: web UI, API server, API client, database, cache, queue, object storage,
    /// auth, jobs, CLI. Both "aws-java-sdk-s3" and the bare "s3" carry the Amazon S3 label, and
    /// entries with a null third field have no display name.
    /// </summary>
    private static readonly DepSignal[] Signals =
    [
        new("jakarta.faces", ProjectSurface.WebUi, "JSF"),
        new("javax.faces", ProjectSurface.WebUi, "JSF"),
        new("com.vaadin", ProjectSurface.WebUi, "Vaadin"),
        new("freemarker", ProjectSurface.WebUi, null),
        new("io.ktor", ProjectSurface.ApiServer, "Ktor"),
        new("io.javalin", ProjectSurface.ApiServer, "Javalin"),
        new("io.grpc", ProjectSurface.ApiServer, "gRPC"),
        new("graphql", ProjectSurface.ApiServer, null),
        new("openfeign", ProjectSurface.ApiClient, "OpenFeign"),
        new("okhttp", ProjectSurface.ApiClient, "OkHttp"),
        new("retrofit", ProjectSurface.ApiClient, "Retrofit"),
        new("httpcomponents", ProjectSurface.ApiClient, null),
        new("unirest", ProjectSurface.ApiClient, null),
        new("hibernate", ProjectSurface.Database, "Hibernate"),
        new("mybatis", ProjectSurface.Database, "MyBatis"),
        new("jooq", ProjectSurface.Database, "jOOQ"),
        new("postgresql", ProjectSurface.Database, "Postgres"),
        new("mysql-connector", ProjectSurface.Database, "MySQL"),
        new("com.h2database", ProjectSurface.Database, "H2"),
        new("mssql-jdbc", ProjectSurface.Database, "SQL Server"),
        new("ojdbc", ProjectSurface.Database, "Oracle"),
        new("flyway", ProjectSurface.Database, "Flyway"),
        new("liquibase", ProjectSurface.Database, "Liquibase"),
        new("lettuce", ProjectSurface.Cache, "Redis"),
        new("redis.clients", ProjectSurface.Cache, "Redis"),
        new("ehcache", ProjectSurface.Cache, "Ehcache"),
        new("caffeine", ProjectSurface.Cache, "Caffeine"),
        new("kafka-clients", ProjectSurface.MessageQueue, "Kafka"),
        new("amqp-client", ProjectSurface.MessageQueue, "RabbitMQ"),
        new("pulsar", ProjectSurface.MessageQueue, "Pulsar"),
        new("aws-java-sdk-s3", ProjectSurface.ObjectStorage, "Amazon S3"),
        new("s3", ProjectSurface.ObjectStorage, "Amazon S3"),
        new("azure-storage-blob", ProjectSurface.ObjectStorage, "Azure Blob"),
        new("google-cloud-storage", ProjectSurface.ObjectStorage, "GCS"),
        new("minio", ProjectSurface.ObjectStorage, "MinIO"),
        new("jjwt", ProjectSurface.Auth, "JWT"),
        new("java-jwt", ProjectSurface.Auth, "JWT"),
        new("keycloak", ProjectSurface.Auth, "Keycloak"),
        new("quartz", ProjectSurface.Jobs, "Quartz"),
        new("jobrunr", ProjectSurface.Jobs, "JobRunr"),
        new("picocli", ProjectSurface.Cli, null),
        new("jcommander", ProjectSurface.Cli, null),
        new("args4j", ProjectSurface.Cli, null),
    ];

    /// <summary>
    /// Returns true unconditionally, so this module never gates itself out of a Java context.
    /// </summary>
    public bool Matches(JavaContext ctx) => true;

    public void Contribute(JavaContext ctx, JavaModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);

        // JSP pages add WebUi at Medium on shallow and deep passes alike.
        if (ctx.Scan.Any("*.jsp")) r.Surfaces.Add(ProjectSurface.WebUi, Confidence.Medium, ".jsp views");

        // Everything below reads parsed types; a shallow pass stops after the manifest and
        // file-pattern checks.
        if (!ctx.Deep) return;

        // `Repository` brands the Spring-style data layer the way JpaRepository
        // does (e.g. an idiomatic Micronaut Data repository).
        if (StackSignal.AnyAnnotation(ctx.Types, "Entity", "Table", "Document", "Repository")
            || StackSignal.AnyBase(ctx.Types, "JpaRepository", "CrudRepository",
                   "PagingAndSortingRepository", "MongoRepository", "ReactiveCrudRepository"))
            r.Surfaces.Add(ProjectSurface.Database, Confidence.High, "@Entity / extends JpaRepository");

        // Only class and record types are handed over, tagged "JPA", with results written into
        // r.Entities and 200 passed as the bound.
        OrmEntities.Extract(ctx.Types.Where(t => t.Kind is SymbolKind.Class or SymbolKind.Record),
            "JPA", EntityMarkers, ColumnMarkers, RelationKinds, r.Entities, 200);

        // Any type annotated with a simple-named Command adds Cli at High, even though the
        // evidence text names picocli.
        if (StackSignal.AnyAnnotation(ctx.Types, "Command"))
            r.Surfaces.Add(ProjectSurface.Cli, Confidence.High, "@Command (picocli)");
    }

    /// <summary>Lifecycle the container invokes — dispatched, not called.</summary>
    public IReadOnlyCollection<string> DispatchedMarkers { get; } =
    [
        "PostConstruct", "PreDestroy", "Scheduled",        // container lifecycle
        "PreUpdate", "PrePersist", "PostLoad", "PostPersist", // JPA lifecycle callbacks
    ];

    /// <summary>Infrastructure seams of JVM sources (tier 1).</summary>
    public InfraSeams Seams { get; } = new()
    {
        DbTypes = ["JdbcTemplate", "NamedParameterJdbcTemplate", "DataSource",
            "SessionFactory", "HibernateTemplate", "EntityManager", "SqlSession",
            "SqlSessionFactory", "SqlSessionTemplate"],
        DbAnnotations = ["Mapper", "MapperScan"],
        ExternalApiTypes = ["RestTemplate", "WebClientBuilder", "OkHttpClient", "CloseableHttpClient"],
        QueueTypes = ["KafkaProducer", "KafkaConsumer"],
        StorageTypes = ["AmazonS3", "MinioClient", "StorageClient"],
        AuthTypes = ["AuthenticationManager", "JwtBuilder"],
        JobBases = ["IJob", "Job", "QuartzJobBean"],
        JobTypes = ["IScheduler", "Scheduler"],
        JobAnnotations = ["DisallowConcurrentExecution"],
        UiBases = ["JFrame", "JPanel", "JDialog", "Stage", "Fragment", "Activity", "AppCompatActivity"],
    };

    /// <summary>Android activity lifecycle invoked by the OS (tier 2).</summary>
    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        LifecycleMethods = ["onCreate", "onStart", "onResume", "onPause", "onStop",
            "onDestroy", "onRestart", "onCreateView", "onViewCreated", "onBind", "onStartCommand"],
    };

    /// <summary>Java stdlib surface a model may invent dependencies through.</summary>
    public IReadOnlyCollection<string> StdlibMethods { get; } =
    [
        "toString", "equals", "hashCode", "compareTo", "clone", "finalize",
        "stream", "map", "filter", "collect", "forEach", "reduce", "flatMap",
        "orElse", "orElseGet", "orElseThrow", "isPresent", "ifPresent",
        "findFirst", "anyMatch", "allMatch", "noneMatch", "sorted", "distinct", "limit",
    ];

    /// <summary>Non-pivot methods admitted only when the receiver binds to the
    /// Java stdlib index.</summary>
    public IReadOnlyCollection<string> NonPivotMethods { get; } =
    [
        "add", "addAll", "remove", "get", "put", "putAll", "containsKey", "containsValue",
        "getOrDefault", "isEmpty", "size", "iterator", "contains", "indexOf",
        "poll", "offer", "push", "pop", "peek", "skip", "count", "toList", "valueOf",
        "parseInt", "parseLong", "parseDouble", "format", "substring", "split",
        "trim", "replace", "startsWith", "endsWith",
    ];
}
