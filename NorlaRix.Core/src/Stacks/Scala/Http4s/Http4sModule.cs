using NorlaRix.Core.Common;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Scala.Http4s;

// A3 — http4s: `HttpRoutes.of[IO] { case GET -> Root / "x" / y => ... }`. A server
// surface plus its routes — the `GET -> Root / ...` chain is path composition with
// method.
internal sealed class Http4sModule : IScalaModule
{
    /// <summary>
    /// The same stack splits across surfaces: server artefacts mark ApiServer, client artefacts
    /// ApiClient, and the JWT add-on Auth. The group name, which every artefact carries, names
    /// the framework alone.
    /// </summary>
    private static readonly DepSignal[] Signals =
    [
        new("org.http4s", ProjectSurface.None, "http4s"),
        new("http4s-dsl", ProjectSurface.ApiServer, "http4s"),
        new("http4s-core", ProjectSurface.ApiServer, "http4s"),
        new("http4s-server", ProjectSurface.ApiServer, "http4s"),
        new("http4s-ember-server", ProjectSurface.ApiServer, "http4s"),
        new("http4s-blaze-server", ProjectSurface.ApiServer, "http4s"),
        new("http4s-ember-client", ProjectSurface.ApiClient, "http4s"),
        new("http4s-blaze-client", ProjectSurface.ApiClient, "http4s"),
        new("http4s-client", ProjectSurface.ApiClient, "http4s"),
        new("http4s-circe", ProjectSurface.ApiServer, null),
        new("http4s-jwt-auth", ProjectSurface.Auth, "JWT"),
    ];

    public InfraSeams Seams { get; } = new()
    {
        // Http4sDsl / Http4sClientDsl supply `Root`, `/`, `POST`, and the status
        // builders (`Ok(...)`, `Created(...)`) as their own bare calls.
        ApiBases = ["Http4sDsl", "Http4sClientDsl"],
        ExternalApiTypes = ["Client", "BlazeClientBuilder", "EmberClientBuilder"],
        AuthTypes = ["AuthMiddleware", "JwtAuth", "JwtToken"],
    };

    private const int Cap = 400;

    /// <summary>
    /// Also matches on source imports, so a project whose manifest names no http4s artefact is
    /// still scanned when any file imports `org.http4s`.
    /// </summary>
    public bool Matches(ScalaContext ctx) =>
        ctx.Manifest.Contains("http4s", StringComparison.OrdinalIgnoreCase) ||
        ctx.Files.Any(f => f.Text.Contains("org.http4s", StringComparison.Ordinal));

    public void Contribute(ScalaContext ctx, ScalaModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (!ctx.Deep) return;

        // One set for the whole run, so a route seen in two files is added once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in ctx.Files)
        {
            if (TestFiles.IsTest(file.Path)) continue;
            // Cheap text pre-check; files with no `-> Root` chain cannot hold an http4s route and
            // skip the parser.
            if (!file.Text.Contains("-> Root", StringComparison.Ordinal)) continue;
            ScalaRoutes.Http4sRoutes(file, r.Endpoints, seen, Cap);
        }

        // `OrderMiddleware`, `AuthMiddleware` — http4s middleware is usually a
        // `Kleisli`/composed value rather than a named base, so we read only the
        // explicit `Middleware` naming convention. Exact, not a guess.
        foreach (var type in ctx.Types)
        {
            // Objects and other kinds are excluded even when named `...Middleware`.
            if (type.Kind is not (SymbolKind.Class or SymbolKind.Trait)) continue;
            if (TestFiles.IsTest(type.FilePath)) continue;
            if (!type.Name.EndsWith("Middleware", StringComparison.Ordinal)) continue;
            r.Middleware.Add(new MiddlewareInfo(type.Name, "middleware", "http4s", type.FilePath));
        }

        // Counts every endpoint in the result list, including any added before this module ran.
        if (r.Endpoints.Count > 0)
            r.Surfaces.Add(ProjectSurface.ApiServer, Confidence.High,
                $"{r.Endpoints.Count} http4s route{(r.Endpoints.Count == 1 ? "" : "s")}");
    }
}
