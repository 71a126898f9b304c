/*
 * Reads a fixed list of config files from a RepoScan and runs regexes over each non-blank text to
 * collect database targets, cache and queue services, bound ports and secret key names. All files
 * feed the same four sets, so an entry already held by a set is not added again, and the sets
 * become the lists in ConfigFindings. Scan does the matching for one file; the helpers below it
 * map vendors, parse ports and build the patterns.
 */
using System.Text.RegularExpressions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Config;

public sealed partial class ConfigAnalyzer : IConfigAnalyzer
{
    /// <summary>
    /// Only these names are looked up through scan.Read; other config files in the repo are never
    /// scanned.
    /// </summary>
    private static readonly string[] ConfigFiles =
    [
        "appsettings.json", "appsettings.Development.json", "appsettings.Production.json",
        "application.yml", "application.yaml", "application.properties",
        "web.config", "app.config", ".env",
    ];

    public ConfigFindings Analyze(RepoScan scan)
    {
        var db = new HashSet<DatabaseTarget>();
        var svc = new HashSet<ServiceTarget>();
        var ports = new HashSet<BoundPort>();
        var secrets = new HashSet<CredentialHint>();

        foreach (var file in ConfigFiles)
        {
            var text = scan.Read(file, 4);
            // A null, empty or whitespace-only result means the file is missing or blank and is
            // skipped.
            if (string.IsNullOrWhiteSpace(text)) continue;
            // An exception stops only the current file at that point; entries Scan already added
            // to the sets are kept.
            try { Scan(text, file, db, svc, ports, secrets); } catch { /* tolerate odd config */ }
        }

        return new ConfigFindings(
            db.ToList(), svc.ToList(), ports.ToList(), secrets.ToList());
    }

    private static void Scan(string text, string src,
        HashSet<DatabaseTarget> db, HashSet<ServiceTarget> svc,
        HashSet<BoundPort> ports, HashSet<CredentialHint> secrets)
    {
        // jdbc:postgresql://host:port/db
        foreach (Match m in Jdbc().Matches(text))
        {
            var engine = MapEngine(m.Groups[1].Value);
            if (engine is not null) db.Add(new DatabaseTarget(engine, NullIfEmpty(m.Groups[2].Value), PortOf(m.Groups[3]), src));
        }

        // connection strings / broker addresses: scheme://host:port
        foreach (Match m in Uri().Matches(text))
        {
            var scheme = m.Groups[1].Value.ToLowerInvariant();
            var host = NullIfEmpty(m.Groups[2].Value);
            var port = PortOf(m.Groups[3]);
            switch (scheme)
            {
                case "mongodb": db.Add(new DatabaseTarget("MongoDB", host, port, src)); break;
                case "postgres" or "postgresql": db.Add(new DatabaseTarget("Postgres", host, port, src)); break;
                case "mysql": db.Add(new DatabaseTarget("MySQL", host, port, src)); break;
                case "redis" or "rediss": svc.Add(new ServiceTarget("Redis", ProjectSurface.Cache, host, port, src)); break;
                case "amqp" or "amqps": svc.Add(new ServiceTarget("RabbitMQ", ProjectSurface.MessageQueue, host, port, src)); break;
            }
        }

        // Host/Port split across keys: Host=x;Port=5432
        var hostKv = KvHost("Host").Match(text);
        // Any Host= key paired with any Port= key in the same text is recorded as Postgres;
        // "Host=x;Port=5432" gives host "x" and port 5432, and a bad port gives null.
        if (hostKv.Success)
        {
            var portKv = KvHost("Port").Match(text);
            if (portKv.Success) db.Add(new DatabaseTarget("Postgres", hostKv.Groups[1].Value, ParsePort(portKv.Groups[1].Value), src));
        }
        var serverKv = KvHost("Server").Match(text);
        // Server= counts as SQL Server only when the text also mentions Initial Catalog or
        // Database=, and no port is recorded.
        if (serverKv.Success && (text.Contains("Initial Catalog", StringComparison.OrdinalIgnoreCase) || text.Contains("Database=", StringComparison.OrdinalIgnoreCase)))
            db.Add(new DatabaseTarget("SQL Server", serverKv.Groups[1].Value, null, src));

        // sqlite file
        foreach (Match m in Sqlite().Matches(text))
            db.Add(new DatabaseTarget("SQLite", Path.GetFileName(m.Groups[1].Value), null, src));

        // Kestrel / ASPNETCORE_URLS ports
        foreach (Match m in Port().Matches(text))
        {
            // The capture is 2–5 digits, so the range check drops values such as 00 or 99999.
            if (int.TryParse(m.Groups[1].Value, out var p) && p is > 0 and < 65536)
                ports.Add(new BoundPort(p, src));
        }

        // Secret-ish keys (hints only — never values). Uppercase variants cover env vars.
        foreach (Match m in SecretKey().Matches(text))
            secrets.Add(new CredentialHint(m.Groups[1].Value.Trim().ToLowerInvariant(), src));
    }

    /// <summary>
    /// mariadb folds into MySQL; any vendor not listed returns null.
    /// </summary>
    private static string? MapEngine(string jdbcVendor) => jdbcVendor.ToLowerInvariant() switch
    {
        "postgresql" => "Postgres",
        "mysql" or "mariadb" => "MySQL",
        "sqlserver" => "SQL Server",
        "oracle" => "Oracle",
        "h2" => "H2",
        "sqlite" => "SQLite",
        _ => null,
    };

    private static string? NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

    private static int? PortOf(Group g) => g.Success ? ParsePort(g.Value) : null;

    /// <summary>
    /// Accepts 1–65535; non-numeric or out-of-range text gives null.
    /// </summary>
    private static int? ParsePort(string s) => int.TryParse(s, out var p) && p is > 0 and < 65536 ? p : null;

    /// <summary>
    /// The lookbehind rejects a key inside a longer one, so "DbHost=" does not match "Host". The
    /// value stops at a semicolon, quote, comma or whitespace, and a new Regex is built on each
    /// call.
    /// </summary>
    private static Regex KvHost(string key) =>
        new("(?<![A-Za-z0-9_])" + key + @"\s*=\s*([^;""'\s,]+)", RegexOptions.IgnoreCase);

    [GeneratedRegex(@"jdbc:([a-z0-9]+)://([^:/;""'\s]+)(?::(\d{1,5}))?", RegexOptions.IgnoreCase)]
    private static partial Regex Jdbc();

    [GeneratedRegex(@"\b(mongodb|postgres|postgresql|mysql|redis|rediss|amqp|amqps)(?:\+srv)?://(?:[^@/\s]*@)?([^:/?""'\s]+)(?::(\d{1,5}))?", RegexOptions.IgnoreCase)]
    private static partial Regex Uri();

    /// <summary>
    /// Only paths ending in .db, .sqlite or .sqlite3 match; Scan keeps just the file name.
    /// </summary>
    [GeneratedRegex(@"Data Source\s*=\s*([^;""'\s]+\.(?:db|sqlite|sqlite3))", RegexOptions.IgnoreCase)]
    private static partial Regex Sqlite();

    /// <summary>Port bindings: server.port (properties), a "Url"/"Urls" JSON value and PORT
    /// (env); the port is the first 2–5 digit run shortly after the key.</summary>
    [GeneratedRegex(@"(?:server\.port|""[Uu]rls?""\s*:\s*""[^""]*|(?-i:PORT))\s*[:=]?\s*[^\d]{0,6}(\d{2,5})", RegexOptions.IgnoreCase)]
    private static partial Regex Port();

    /// <summary>
    /// Captures the key name only, with optional quotes, before ":" or "=". For example,
    /// "DbPassword": "x" yields DbPassword, which Scan lowercases to "dbpassword".
    /// </summary>
    [GeneratedRegex(@"""?([A-Za-z0-9_.-]*(?:password|passwd|secret|api[_-]?key|access[_-]?key|client[_-]?secret|token)[A-Za-z0-9_.-]*)""?\s*[:=]", RegexOptions.IgnoreCase)]
    private static partial Regex SecretKey();
}
