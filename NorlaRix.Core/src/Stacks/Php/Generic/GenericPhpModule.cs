using System.Text.RegularExpressions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Php.Generic;

/// <summary>
/// The PHP floor — package signals every project is read against, plus remote APIs consumed
/// through an HTTP client. A verb call counts only when its receiver is proved a client in
/// that file, from the declared property type or an assignment.
/// </summary>
internal sealed class GenericPhpModule : IPhpModule
{
    /// <summary>
    /// Consumed endpoints stop at this many across all files; the loop returns as soon as the list
    /// reaches it, so later files are never read.
    /// </summary>
    private const int ConsumedCap = 150;

    /// <summary>
    /// Short class names, compared case-sensitively, that mark a receiver as an HTTP client when a
    /// file declares or assigns it with one of them.
    /// </summary>
    private static readonly IReadOnlySet<string> HttpClientClasses = new HashSet<string>(StringComparer.Ordinal)
        { "Client", "ClientInterface", "GuzzleClient", "HttpClient", "HttpClientInterface", "ClientException", "PendingRequest", "Factory" };

    // `$client->get('url')` — a local variable receiver.
    private static readonly Regex ClientVerb = new(
        @"\$(?<recv>\w+)->(?<verb>get|post|put|patch|delete|head)\s*\(\s*(?<q>['""])(?<url>[^'""\n]+)\k<q>",
        RegexOptions.Compiled);

    // `$this->client->get('url')` — a property receiver.
    private static readonly Regex ThisClientVerb = new(
        @"\$this->(?<recv>\w+)->(?<verb>get|post|put|patch|delete|head)\s*\(\s*(?<q>['""])(?<url>[^'""\n]+)\k<q>",
        RegexOptions.Compiled);

    // `$client->request('GET', 'url')` / `$this->client->request(...)` — the verb as an argument.
    private static readonly Regex ClientRequest = new(
        @"\$(?:this->)?(?<recv>\w+)->request\s*\(\s*(?<qv>['""])(?<verb>\w+)\k<qv>\s*,\s*(?<q>['""])(?<url>[^'""\n]+)\k<q>",
        RegexOptions.Compiled);

    /// <summary>
    /// Always true: this module is the floor every PHP project is read against, whatever its
    /// framework.
    /// </summary>
    public bool Matches(PhpContext ctx) => true;

    public InfraSeams Seams { get; } = new()
    {
        // PDO and mysqli are the two native drivers at the bottom of every wrapper and ORM.
        DbTypes = ["PDO", "mysqli"],
    };

    public ReferenceVocabulary References { get; } = new()
    {
        ViewRenderCalls = ["display", "template"],
    };

    // The magic methods and conventional interface methods — the class's own plumbing,
    // so they are stdlib, not domain entry points.
    public IReadOnlyCollection<string> StdlibMethods { get; } = new[]
    {
        "__construct", "__destruct", "__toString", "__get", "__set", "__call", "__callStatic",
        "__isset", "__invoke", "__clone", "jsonSerialize", "getIterator", "toArray", "toString",
    };

    // Collection container methods — too generic to pivot on.
    public IReadOnlyCollection<string> NonPivotMethods { get; } = new[]
    {
        "get", "set", "has", "add", "remove", "map", "filter", "reduce", "each", "count",
    };

    public void Contribute(PhpContext ctx, PhpModuleResult r)
    {
        // Package signals run on every scan; only the outbound-call pass below waits for the Deep
        // gate.
        StackSignal.EvalDeps(r.Surfaces, ctx.Composer, Signals);

        // Twig templates mean server-rendered pages even without the package declared.
        if (ctx.Scan.Any("*.twig")) r.Surfaces.Add(ProjectSurface.WebUi, Confidence.Medium, ".twig views");

        // Outbound calls through a proven HTTP client. A conclusion, so it rides the Deep gate.
        if (ctx.Deep)
            Consumed(ctx.Files, r.Consumed);
    }

    private static void Consumed(IReadOnlyList<ScannedFile> files, List<Endpoint> into)
    {
        // Shared across files so the same endpoint found in two files is added once; the key
        // ignores case.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            // Checked before each file, and the add helper also takes the cap, so the list never
            // grows past it.
            if (into.Count >= ConsumedCap) return;
            var text = f.Text;
            // Cheap prefilter before the regexes and binding resolution; a file with only put,
            // patch, delete or head calls and no get, post or request call is skipped here.
            if (!text.Contains("->get(", StringComparison.Ordinal) &&
                !text.Contains("->request(", StringComparison.Ordinal) &&
                !text.Contains("->post(", StringComparison.Ordinal))
                continue;

            // Bindings are per file, so a receiver is a client only if this same file proves it.
            var bindings = PhpClientBindings.Resolve(text, HttpClientClasses);
            if (!bindings.Any) continue;

            // The verb is upper-cased whichever pattern matched, so `request('get', …)` and
            // `->get(` give the same verb.
            void Add(Match m) => RouteText.AddEndpoint(into, seen, ConsumedCap, m.Groups["verb"].Value.ToUpperInvariant(),
                ExternalUrl(m.Groups["url"].Value), f.Stem, f.Path, EndpointOrigin.Handler);

            // Property receivers run first; the local-variable pattern also matches the `$this->`
            // prefix with receiver `this`, which only counts if `this` is bound as a client
            // variable.
            foreach (Match m in ThisClientVerb.Matches(text))
                if (bindings.IsClientProp(m.Groups["recv"].Value)) Add(m);

            foreach (Match m in ClientVerb.Matches(text))
                if (bindings.IsClientVar(m.Groups["recv"].Value)) Add(m);

            // The request form may carry or omit `$this->`, and the regex does not say which, so
            // the receiver is accepted as either a variable or a property.
            foreach (Match m in ClientRequest.Matches(text))
            {
                var recv = m.Groups["recv"].Value;
                if (bindings.IsClientVar(recv) || bindings.IsClientProp(recv)) Add(m);
            }
        }
    }

    /// <summary>
    /// Keeps the prefix and path of the literal and drops whatever the split leaves out.
    /// </summary>
    private static string ExternalUrl(string raw)
    {
        var parts = ConsumedUrl.Split(raw);
        return parts.Prefix + parts.Path;
    }

    // Composer packages that name a surface on their own, including the frameworks that
    // have no module of their own.
    private static readonly DepSignal[] Signals =
    [
        new("laminas/laminas-mvc", ProjectSurface.WebUi | ProjectSurface.ApiServer, Framework: "Laminas"),
        new("zendframework/", ProjectSurface.WebUi | ProjectSurface.ApiServer, Framework: "Zend"),
        new("cakephp/cakephp", ProjectSurface.WebUi | ProjectSurface.ApiServer | ProjectSurface.Database, Framework: "CakePHP"),
        new("yiisoft/yii2", ProjectSurface.WebUi | ProjectSurface.ApiServer | ProjectSurface.Database, Framework: "Yii"),
        new("phalcon", ProjectSurface.WebUi | ProjectSurface.ApiServer, Framework: "Phalcon"),
        new("sylius/sylius", ProjectSurface.WebUi | ProjectSurface.ApiServer | ProjectSurface.Database, Framework: "Sylius"),
        new("pimcore/pimcore", ProjectSurface.WebUi | ProjectSurface.Database, Framework: "Pimcore"),
        new("magento/product-community-edition", ProjectSurface.WebUi | ProjectSurface.ApiServer | ProjectSurface.Database, Framework: "Magento"),
        new("drupal/core", ProjectSurface.WebUi | ProjectSurface.Database, Framework: "Drupal"),
        new("typo3/cms-core", ProjectSurface.WebUi, Framework: "TYPO3"),
        new("johnpbloch/wordpress-core", ProjectSurface.WebUi, Framework: "WordPress"),
        new("twig", ProjectSurface.WebUi, Framework: "Twig"),
        new("illuminate/database", ProjectSurface.Database, Framework: "Eloquent"),
        new("cycle/orm", ProjectSurface.Database, Framework: "Cycle ORM"),
        new("guzzlehttp/guzzle", ProjectSurface.ApiClient, Framework: "Guzzle"),
        new("symfony/http-client", ProjectSurface.ApiClient),
        new("predis/predis", ProjectSurface.Cache, Framework: "Redis"),
        new("ext-redis", ProjectSurface.Cache, Framework: "Redis"),
        new("php-amqplib/php-amqplib", ProjectSurface.MessageQueue, Framework: "RabbitMQ"),
        new("enqueue/", ProjectSurface.MessageQueue),
        new("symfony/messenger", ProjectSurface.MessageQueue),
        new("aws/aws-sdk-php", ProjectSurface.ObjectStorage, Framework: "AWS"),
        new("league/flysystem-aws-s3", ProjectSurface.ObjectStorage, Framework: "S3"),
        new("firebase/php-jwt", ProjectSurface.Auth, Framework: "JWT"),
        new("lcobucci/jwt", ProjectSurface.Auth, Framework: "JWT"),
        new("league/oauth2-server", ProjectSurface.Auth, Framework: "OAuth2"),
        new("symfony/console", ProjectSurface.Cli),

        // test / static / dev tooling — the structural exclusion of the Dev facet
        new("phpunit/phpunit", ProjectSurface.None, Framework: "PHPUnit"),
        new("pestphp/pest", ProjectSurface.None, Framework: "Pest"),
        new("mockery/mockery", ProjectSurface.None, Framework: "Mockery"),
        new("phpstan/phpstan", ProjectSurface.None, Framework: "PHPStan"),
        new("larastan/larastan", ProjectSurface.None, Framework: "Larastan"),
        new("vimeo/psalm", ProjectSurface.None, Framework: "Psalm"),
        // Shared libraries — never the project's own purpose or its data path.
        new("monolog", ProjectSurface.None, Framework: "Monolog"),
        new("nesbot/carbon", ProjectSurface.None, Framework: "Carbon"),
        new("league/commonmark", ProjectSurface.None, Framework: "CommonMark"),
        new("phpoffice/phpspreadsheet", ProjectSurface.None, Framework: "PhpSpreadsheet"),
        new("dompdf/dompdf", ProjectSurface.None, Framework: "Dompdf"),
        new("barryvdh/laravel-dompdf", ProjectSurface.None, Framework: "Dompdf"),
        new("intervention/image", ProjectSurface.None, Framework: "Intervention Image"),

        // web-ui template engines (server-rendered HTML)
        new("smarty/smarty", ProjectSurface.WebUi, Framework: "Smarty"),

        // outbound services and search
        new("phpmailer/phpmailer", ProjectSurface.ApiClient, Framework: "PHPMailer"),
        new("symfony/mailer", ProjectSurface.ApiClient, Framework: "Symfony Mailer"),
        new("stripe/stripe-php", ProjectSurface.ApiClient, Framework: "Stripe"),
        new("algolia/algoliasearch", ProjectSurface.ApiClient, Framework: "Algolia"),
        new("elasticsearch/elasticsearch", ProjectSurface.Database, Framework: "Elasticsearch"),
    ];
}
