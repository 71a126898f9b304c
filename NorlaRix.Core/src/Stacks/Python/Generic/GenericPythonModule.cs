/*
 * Python analysis with no match condition: it records database, cache, queue, job, storage, auth,
 * UI and CLI surfaces from manifest dependencies. On deep scans it searches source text for HTTP
 * client calls with literal URLs and adds each as a consumed endpoint, reshaping the URL through
 * ConsumedUrl.Split first.
 */
using NorlaRix.Core.Models;
using System.Text.RegularExpressions;

namespace NorlaRix.Core.Stacks.Python.Generic;

internal sealed class GenericPythonModule : IPythonModule
{
    /// <summary>
    /// Returns true for every context, so this module is selected for any Python project.
    /// </summary>
    public bool Matches(PythonContext ctx) => true;

    /// <summary>
    /// Needs a receiver word, a verb and a quoted literal that starts with http:, https: or / and
    /// closes with the same quote. For client.post('/v1/items') it captures verb post and url
    /// /v1/items. The leading \b rejects receivers inside longer names such as myclient. F-strings
    /// fail because the quote must follow the parenthesis directly.
    /// </summary>
    private static readonly Regex ClientVerb = new(
        @"\b(?<recv>requests|httpx|session|client|http|aiohttp)\s*\.\s*(?<verb>get|post|put|patch|delete|head)\s*\(\s*(?<q>['""])(?<url>(?:https?:|/)[^'""\n]+)\k<q>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Several packages share one label, such as the three Kafka clients; aiohttp sets both
    /// ApiServer and ApiClient.
    /// </summary>
    private static readonly DepSignal[] Signals =
    [
        new("psycopg", ProjectSurface.Database, "Postgres"),
        new("asyncpg", ProjectSurface.Database, "Postgres"),
        new("pymysql", ProjectSurface.Database, "MySQL"),
        new("mysqlclient", ProjectSurface.Database, "MySQL"),
        new("aiomysql", ProjectSurface.Database, "MySQL"),
        new("pymongo", ProjectSurface.Database, "MongoDB"),
        new("motor", ProjectSurface.Database, "MongoDB"),
        new("redis-py", ProjectSurface.Database, "Redis"),
        new("databases", ProjectSurface.Database),
        new("redis", ProjectSurface.Cache, "Redis"),
        new("aiocache", ProjectSurface.Cache),
        new("pymemcache", ProjectSurface.Cache, "Memcached"),
        new("kafka-python", ProjectSurface.MessageQueue, "Kafka"),
        new("confluent-kafka", ProjectSurface.MessageQueue, "Kafka"),
        new("aiokafka", ProjectSurface.MessageQueue, "Kafka"),
        new("pika", ProjectSurface.MessageQueue, "RabbitMQ"),
        new("aio-pika", ProjectSurface.MessageQueue, "RabbitMQ"),
        new("kombu", ProjectSurface.MessageQueue),
        new("celery", ProjectSurface.Jobs, "Celery"),
        new("rq", ProjectSurface.Jobs, "RQ"),
        new("dramatiq", ProjectSurface.Jobs, "Dramatiq"),
        new("apscheduler", ProjectSurface.Jobs, "APScheduler"),
        new("huey", ProjectSurface.Jobs, "Huey"),
        new("boto3", ProjectSurface.ObjectStorage, "AWS"),
        new("azure-storage-blob", ProjectSurface.ObjectStorage, "Azure Blob"),
        new("google-cloud-storage", ProjectSurface.ObjectStorage, "GCS"),
        new("minio", ProjectSurface.ObjectStorage, "MinIO"),
        new("pyjwt", ProjectSurface.Auth, "JWT"),
        new("authlib", ProjectSurface.Auth),
        new("python-jose", ProjectSurface.Auth, "JWT"),
        new("passlib", ProjectSurface.Auth),
        new("requests", ProjectSurface.ApiClient),
        new("httpx", ProjectSurface.ApiClient),
        new("aiohttp", ProjectSurface.ApiServer | ProjectSurface.ApiClient),
        new("streamlit", ProjectSurface.WebUi, "Streamlit"),
        new("gradio", ProjectSurface.WebUi, "Gradio"),
        new("dash", ProjectSurface.WebUi, "Dash"),
        new("nicegui", ProjectSurface.WebUi, "NiceGUI"),
        new("reflex", ProjectSurface.WebUi, "Reflex"),
        new("panel", ProjectSurface.WebUi, "Panel"),
        new("pyqt", ProjectSurface.DesktopUi, "Qt"),
        new("pyside", ProjectSurface.DesktopUi, "Qt"),
        new("kivy", ProjectSurface.DesktopUi, "Kivy"),
        new("wxpython", ProjectSurface.DesktopUi, "wxPython"),
        new("flet", ProjectSurface.DesktopUi, "Flet"),
        new("dearpygui", ProjectSurface.DesktopUi),
        new("customtkinter", ProjectSurface.DesktopUi),
        new("click", ProjectSurface.Cli),
        new("typer", ProjectSurface.Cli),
    ];

    /// <summary>
    /// Class names treated as seams: HTTP client session types and authentication helper types.
    /// </summary>
    public InfraSeams Seams { get; } = new()
    {
        ExternalApiTypes = ["Session", "AsyncClient", "ClientSession"],
        AuthTypes = ["OAuth2PasswordBearer", "HTTPBearer", "HTTPBasic", "JWTManager", "LoginManager"],
    };

    public void Contribute(PythonContext ctx, PythonModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (ctx.Deep) Consumed(ctx.Files, r.Consumed);
    }

    private static void Consumed(IReadOnlyList<ScannedFile> files, List<Endpoint> into)
    {
        // One set is shared across all files and handed to AddEndpoint with every match; it
        // compares without case.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            // This check only stops further files from being scanned. The same 150 limit goes to
            // AddEndpoint for matches within a file.
            if (into.Count >= 150) break;
            var text = file.Text;
            // Cheap ordinal prefilter, so the regex only runs on files that contain at least one
            // lowercase .verb( text.
            if (!(text.Contains(".get(", StringComparison.Ordinal)
                || text.Contains(".post(", StringComparison.Ordinal)
                || text.Contains(".put(", StringComparison.Ordinal)
                || text.Contains(".patch(", StringComparison.Ordinal)
                || text.Contains(".delete(", StringComparison.Ordinal)
                || text.Contains(".head(", StringComparison.Ordinal)))
                continue;
            foreach (Match m in ClientVerb.Matches(text))
            {
                // The verb is upper-cased, so post becomes POST; the file stem and path record
                // where the call was found.
                RouteText.AddEndpoint(into, seen, 150,
                    m.Groups["verb"].Value.ToUpperInvariant(),
                    ExternalUrl(m.Groups["url"].Value),
                    file.Stem, file.Path, EndpointOrigin.Handler);
            }
        }
    }

    /// <summary>
    /// The result is Prefix followed directly by Path, with nothing inserted between them.
    /// </summary>
    private static string ExternalUrl(string raw)
    {
        var u = ConsumedUrl.Split(raw);
        return u.Prefix + u.Path;
    }
}
