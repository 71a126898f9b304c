/*
 * Fallback Kotlin module that matches every project and reports only dependency-based surfaces.
 * Its Signals table covers JVM server frameworks, databases, queues, caches, storage, auth, jobs,
 * CLI and Kotlin/JS libraries, plus testing and utility libraries carried with S.None. Contribute
 * does no deep analysis, and the marker, entry-point and seam lists describe plain JVM programs.
 */
using S = NorlaRix.Core.Models.ProjectSurface;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Kotlin.Generic;

internal sealed class GenericKotlinModule : IKotlinModule
{
    /// <summary>
    /// Labels name the product where a driver implies one: postgresql becomes Postgres, and both
    /// lettuce and jedis become Redis.
    /// </summary>
    private static readonly DepSignal[] Signals =
    [
        new("kotlinx-coroutines", S.None, "Coroutines"), new("kotlinx-serialization", S.None, "kotlinx.serialization"),
        new("kotlin-multiplatform", S.None, "Kotlin Multiplatform"),
        // JVM/ktor/desktop services
        new("spring-boot", S.ApiServer, "Spring Boot"), new("spring-webflux", S.ApiServer, "Spring WebFlux"),
        new("spring-data", S.Database, "Spring Data"), new("micronaut", S.ApiServer, "Micronaut"),
        new("quarkus", S.ApiServer, "Quarkus"), new("http4k", S.ApiServer, "http4k"),
        new("exposed", S.Database, "Exposed"), new("postgresql", S.Database, "Postgres"),
        new("mysql-connector", S.Database, "MySQL"), new("mongodb-driver", S.Database, "MongoDB"),
        new("hibernate", S.Database, "Hibernate"), new("flyway", S.Database, "Flyway"),
        new("kafka-clients", S.MessageQueue, "Kafka"), new("amqp-client", S.MessageQueue, "RabbitMQ"),
        new("lettuce", S.Cache, "Redis"), new("jedis", S.Cache, "Redis"),
        new("aws-java-sdk-s3", S.ObjectStorage, "Amazon S3"), new("java-jwt", S.Auth, "JWT"), new("jjwt", S.Auth, "JWT"),
        new("quartz", S.Jobs, "Quartz"), new("clikt", S.Cli), new("kotlinx-cli", S.Cli),
        // Kotlin/JS (web UI without the JVM)
        new("kotlin-js", S.WebUi, "Kotlin/JS"), new("kotlin-react", S.WebUi, "Kotlin/React"),
        // Testing frameworks
        new("junit", S.None, "JUnit"), new("mockk", S.None, "MockK"), new("kotest", S.None, "Kotest"),
        new("turbine", S.None, "Turbine"), new("assertj", S.None, "AssertJ"),
        // Misc libraries
        new("slf4j", S.None, "SLF4J"), new("logback", S.None, "Logback"), new("jackson", S.None, "Jackson"), new("protobuf", S.None, "Protobuf"),
    ];

    /// <summary>
    /// Returns true for any context, so this module never rules a project out.
    /// </summary>
    public bool Matches(KotlinContext ctx) => true; // last resort

    /// <summary>
    /// Unlike the Android and Compose modules, it ignores ctx.Deep and never fills entities,
    /// endpoints or routes.
    /// </summary>
    public void Contribute(KotlinContext ctx, KotlinModuleResult r) =>
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);

    /// <summary>
    /// main, JvmStatic and Test are treated as called from outside the code, like the lifecycle
    /// names in the other modules.
    /// </summary>
    public IReadOnlyCollection<string> DispatchedMarkers { get; } = ["main", "JvmStatic", "Test"];

    public FrameworkEntryPoints EntryPoints { get; } = new() { LifecycleMethods = ["main"], EntryFiles = ["/Main.kt", "/Application.kt", "/App.kt"] };

    /// <summary>
    /// JVM client types grouped by role; Redis and Caffeine clients sit under caching, and Kafka
    /// and RabbitMQ types under queues.
    /// </summary>
    public InfraSeams Seams { get; } = new()
    {
        DbTypes = ["Connection", "DataSource", "HikariDataSource", "Database", "MongoClient"],
        ExternalApiTypes = ["HttpClient", "OkHttpClient", "Retrofit", "HttpURLConnection"],
        CacheTypes = ["RedisClient", "Jedis", "Caffeine"], QueueTypes = ["KafkaProducer", "KafkaConsumer", "RabbitTemplate"],
        StorageTypes = ["AmazonS3", "S3Client"],
    };
}
