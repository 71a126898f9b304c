using System.Text.RegularExpressions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Scala.Generic;

// A5 — the Scala generic floor: effect suite, HTTP client, and client URL literals.
// `.url("/path")` is the universal HTTP-client call (http4s client, sttp, scalaj,
// play-ws, requests), so the endpoint verb is read backward from the call site.
internal sealed class GenericScalaModule : IScalaModule
{
    /// <summary>
    /// ProjectSurface.None records the effect library as a stack identity without claiming any
    /// surface.
    /// </summary>
    private static readonly DepSignal[] Signals =
    [
        // Effect suite — the universal Scala runtime; a meaningful floor on its own.
        new("cats-effect", ProjectSurface.None, "Cats Effect"),
        new("zio", ProjectSurface.None, "ZIO"),
        new("monix", ProjectSurface.None, "Monix"),
        new("fs2-core", ProjectSurface.None, "FS2"),
        // HTTP client surface.
        new("sttp", ProjectSurface.ApiClient, "sttp"),
        new("scalaj-http", ProjectSurface.ApiClient, null),
        new("requests", ProjectSurface.ApiClient, null),
        // Messaging.
        new("fs2-kafka", ProjectSurface.MessageQueue, "Kafka"),
        new("zio-kafka", ProjectSurface.MessageQueue, "Kafka"),
        new("kafka-clients", ProjectSurface.MessageQueue, "Kafka"),
        new("amqp-client", ProjectSurface.MessageQueue, "RabbitMQ"),
        new("pulsar4s", ProjectSurface.MessageQueue, "Pulsar"),
        // Cache / storage.
        new("redis4cats", ProjectSurface.Cache, "Redis"),
        new("scredis", ProjectSurface.Cache, "Redis"),
        new("zio-redis", ProjectSurface.Cache, "Redis"),
        new("scalacache", ProjectSurface.Cache, null),
        new("aws-java-sdk-s3", ProjectSurface.ObjectStorage, "Amazon S3"),
        new("fs2-aws", ProjectSurface.ObjectStorage, "Amazon S3"),
        new("minio", ProjectSurface.ObjectStorage, "MinIO"),
        // Auth.
        new("jwt-core", ProjectSurface.Auth, "JWT"),
        new("jwt-circe", ProjectSurface.Auth, "JWT"),
        new("pac4j", ProjectSurface.Auth, "pac4j"),
        new("tsec", ProjectSurface.Auth, "TSec"),
        // Jobs.
        new("quartz", ProjectSurface.Jobs, "Quartz"),
        new("cron4s", ProjectSurface.Jobs, null),
        // CLI, UI.
        new("scopt", ProjectSurface.Cli, null),
        new("decline", ProjectSurface.Cli, null),
        new("case-app", ProjectSurface.Cli, null),
        new("scalajs", ProjectSurface.WebUi, "Scala.js"),
        new("laminar", ProjectSurface.WebUi, "Laminar"),
        new("scalafx", ProjectSurface.DesktopUi, "ScalaFX"),
        new("tyrian", ProjectSurface.WebUi, "Tyrian"),
    ];

    // A string literal handed to a client: `uri"http://x/users/123"` or
    // `.url("http://x/users/123")`.
    private static readonly Regex UriLiteral = new("\\buri\"(https?://[^\"]+|/[^\"]*)\"", RegexOptions.Compiled);
    /// <summary>
    /// Only absolute http(s) URLs or paths starting with `/` are captured; relative or interpolated
    /// strings are skipped.
    /// </summary>
    private static readonly Regex UrlCall = new("\\.\\s*url\\s*\\(\\s*\"(https?://[^\"]+|/[^\"]*)\"", RegexOptions.Compiled);

    // The HTTP verb named ≤ 60 chars before a URL literal — `Request.get`,
    // `Method.POST`, `PUT`, `HttpMethod.DELETE` — so the same call site yields the
    // right verb rather than a guess.
    private static readonly Regex NearbyVerb = new("\\b(get|post|put|patch|delete|head|options)\\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private const int Cap = 200;

    /// <summary>
    /// Always on, as the floor under the specific modules.
    /// </summary>
    public bool Matches(ScalaContext ctx) => true;

    public void Contribute(ScalaContext ctx, ScalaModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (!ctx.Deep) return;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in ctx.Files)
        {
            if (TestFiles.IsTest(file.Path)) continue;
            // Both patterns run over the whole file; a URL matched by both is kept once through
            // the shared seen set.
            foreach (Match m in UriLiteral.Matches(file.Text).Concat(UrlCall.Matches(file.Text)))
            {
                // Break only leaves this file; the next file re-checks and breaks at once, so
                // nothing past the cap is added.
                if (r.Consumed.Count >= Cap) break;
                var parts = ConsumedUrl.Split(m.Groups[1].Value);
                RouteText.AddEndpoint(r.Consumed, seen, Cap, VerbBefore(file.Text, m.Index),
                    parts.Prefix + RouteText.RoutePath(parts.Path), file.Stem, file.Path);
            }
        }
    }

    private static string VerbBefore(string text, int index)
    {
        // Clamped so a URL within the first 60 characters of the file reads from offset 0; e.g.
        // index 40 gives window 0..40.
        var from = Math.Max(0, index - 60);
        var window = text[from..index];
        var hits = NearbyVerb.Matches(window);
        // The last match wins, being nearest the URL; with none the call is taken as GET. Matches
        // are case-insensitive, then upper-cased.
        return hits.Count > 0 ? hits[^1].Value.ToUpperInvariant() : "GET";
    }

    public InfraSeams Seams { get; } = new()
    {
        DbTypes = ["Connection", "DataSource", "HikariDataSource", "PreparedStatement", "ResultSet"],
        ExternalApiTypes = ["SttpBackend", "HttpURLConnection", "OkHttpClient", "AsyncHttpClient", "RequestT"],
        CacheTypes = ["RedisClient", "RedisCommands", "Jedis", "Caffeine", "MemcachedClient"],
        QueueTypes = ["KafkaProducer", "KafkaConsumer", "RabbitMQ", "ConnectionFactory"],
        StorageTypes = ["AmazonS3", "S3Client", "S3AsyncClient", "BlobServiceClient"],
        AuthTypes = ["JwtCirce", "JwtClaim", "JwtAlgorithm"],
        // Effect-suite entry points — not containers, but the process to be running.
        JobBases = ["ZIOAppDefault", "IOApp", "App"],
    };

    /// <summary>
    /// Files are matched by path suffix, so a leading slash stops `MyApp.scala` from matching
    /// `/App.scala`.
    /// </summary>
    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        // A lifecycle method some runtime calls — never a route, job, or dead method.
        LifecycleMethods = ["main", "run"],
        EntryFiles = ["/Main.scala", "/Application.scala", "/App.scala"],
    };

    public IReadOnlyCollection<string> DispatchedMarkers { get; } = ["main", "run", "runMain"];
}
