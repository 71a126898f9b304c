/*
 * Marks the database surface for projects using Doobie, Skunk, ScalikeJDBC or Anorm from the build
 * manifest alone. Matches admits a project whose manifest names any of those four libraries, and
 * Contribute then scores the dependency table at high confidence without reading any source file.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Scala.Orm;

// A1 — Doobie / Skunk / ScalikeJDBC / Anorm: the typed-SQL libraries. Behind the
// DB surface with a per-library identity.
internal sealed class SqlModule : IScalaModule
{
    /// <summary>
    /// Several artefacts share one identity, so doobie and doobie-core both yield Doobie, while
    /// doobie-postgres and postgresql both yield Postgres.
    /// </summary>
    private static readonly DepSignal[] Signals =
    [
        new("doobie", ProjectSurface.Database, "Doobie"),
        new("skunk", ProjectSurface.Database, "Skunk"),
        new("doobie-core", ProjectSurface.Database, "Doobie"),
        new("doobie-postgres", ProjectSurface.Database, "Postgres"),
        new("doobie-hikari", ProjectSurface.Database, null),
        new("skunk-core", ProjectSurface.Database, "Skunk"),
        new("scalikejdbc", ProjectSurface.Database, "ScalikeJDBC"),
        new("anorm", ProjectSurface.Database, "Anorm"),
        new("postgresql", ProjectSurface.Database, "Postgres"),
        new("mysql-connector", ProjectSurface.Database, "MySQL"),
        new("flyway", ProjectSurface.Database, "Flyway"),
        new("mongo-scala-driver", ProjectSurface.Database, "MongoDB"),
        new("reactivemongo", ProjectSurface.Database, "MongoDB"),
        new("elastic4s", ProjectSurface.Database, "Elasticsearch"),
        new("cassandra-driver", ProjectSurface.Database, "Cassandra"),
    ];

    public InfraSeams Seams { get; } = new()
    {
        DbTypes =
        [
            // Doobie / Skunk — transactors, sessions, queries.
            "Transactor", "ConnectionIO", "HikariTransactor", "Session", "SessionPool",
            // ScalikeJDBC
            "DB", "NamedDB", "AutoSession", "DBSession",
        ],
    };

    /// <summary>
    /// Case-insensitive substring checks, so artefacts such as doobie-core, skunk-core or Doobie
    /// spelled in any case also match.
    /// </summary>
    public bool Matches(ScalaContext ctx) =>
        ctx.Manifest.Contains("doobie", StringComparison.OrdinalIgnoreCase) ||
        ctx.Manifest.Contains("skunk", StringComparison.OrdinalIgnoreCase) ||
        ctx.Manifest.Contains("scalikejdbc", StringComparison.OrdinalIgnoreCase) ||
        ctx.Manifest.Contains("anorm", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// There is no ctx.Deep branch, so no entities or queries are read from source even in a deep
    /// scan.
    /// </summary>
    public void Contribute(ScalaContext ctx, ScalaModuleResult r) =>
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
}
