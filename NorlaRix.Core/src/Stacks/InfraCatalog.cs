/*
 * Builds a once-only, read-only lookup of infrastructure seam names (database, API, auth, job,
 * queue, cache, storage and UI markers) at class load. The static constructor gathers every
 * language detector's module seams plus the generic set into one list. From that list it builds
 * the global sets and the per-concern unions. It also builds one InfraSeamSets per language bucket
 * and maps each bucket's extensions to it. For resolves a file path to its bucket's sets by
 * extension, and otherwise returns the global sets.
 */
using NorlaRix.Core.Stacks.CSharp;
using NorlaRix.Core.Stacks.Dart;
using NorlaRix.Core.Stacks.Java;
using NorlaRix.Core.Stacks.Kotlin;
using NorlaRix.Core.Stacks.Node;
using NorlaRix.Core.Stacks.Php;
using NorlaRix.Core.Stacks.Python;
using NorlaRix.Core.Stacks.Scala;

namespace NorlaRix.Core.Stacks;

/// <summary>Single registration point for the infrastructure seam vocabulary. Unions every
/// language's seam sets, buckets them by file extension, and exposes each concern as a
/// union set: <c>DbTypes</c> / <c>QueueAnnotations</c> … on the catalog itself.
/// <para>For → <c>For(filePath)</c> (extension-keyed, unknown extensions fall back to
/// <c>Global</c>), Global → the set built from every language's seams,
/// Buckets → one entry per language group, QueueTypes·QueueAnnotations · DbTypes·DbBases·DbAnnotations
/// · ApiTypes·ApiBases·ApiAnnotations · AuthTypes·AuthBases·AuthAnnotations · JobTypes
/// ·JobBases·JobAnnotations · StorageTypes · CacheTypes·CacheAnnotations · UiBases ·
/// ExternalApiTypes → the per-concern union sets.</para></summary>
public static class InfraCatalog
{
    /// <summary>
    /// Seam names for the Go/Rust/Ruby/C++ bucket, which has no detector of its own; the static
    /// constructor also adds this set to the global list.
    /// </summary>
    private static readonly InfraSeams GenericLanguageSeams = new()
    {
        DbBases = ["ApplicationRecord", "ActiveRecord::Base"],
        ApiBases = ["ApplicationController", "ActionController::Base", "ActionController::API"],
        DbTypes = ["PgPool", "MySqlPool", "SqlitePool", "PgConnection", "SqliteConnection"],
        ApiTypes = ["gin.Engine", "gin.RouterGroup", "echo.Echo", "fiber.App", "chi.Mux", "mux.Router", "Rocket", "axum::Router", "HttpServer"],
        AuthTypes = ["Devise", "Warden", "JwtAuthenticator", "Jwt", "Claims"],
        AuthBases = ["Devise::Controllers::Helpers"]
    };

    /// <summary>
    /// Each bucket's seams are a deferred lambda, evaluated once in the static constructor.
    /// Extensions carry the leading dot because Path.GetExtension returns it that way.
    /// </summary>
    private static readonly (string Label, string[] Extensions, Func<IEnumerable<InfraSeams>> Seams)[] BucketDefs =
    [
        ("C#", [".cs"], () => CSharpStackDetector.ModuleSeams),
        ("Java", [".java"], () => JavaStackDetector.ModuleSeams),
        ("JS/TS", [".js", ".jsx", ".mjs", ".cjs", ".ts", ".tsx", ".mts", ".cts", ".vue", ".svelte"], () => NodeStackDetector.ModuleSeams),
        ("PHP", [".php"], () => PhpStackDetector.ModuleSeams),
        ("Python", [".py", ".pyi"], () => PythonStackDetector.ModuleSeams),
        ("Scala", [".scala", ".sc"], () => ScalaStackDetector.ModuleSeams),
        ("Kotlin", [".kt", ".kts"], () => KotlinStackDetector.ModuleSeams),
        ("Dart", [".dart"], () => DartStackDetector.ModuleSeams),
        ("Go/Rust/Ruby/C++", [".go", ".rs", ".rb", ".cpp", ".cc", ".cxx", ".c", ".h", ".hpp", ".hxx"], () => [GenericLanguageSeams]),
    ];

    /// <summary>
    /// Matching ignores case, so "Foo.CS" and "foo.cs" both resolve to the C# bucket; filled only
    /// by the static constructor.
    /// </summary>
    private static readonly Dictionary<string, InfraSeamSets> ByExtension = new(StringComparer.OrdinalIgnoreCase);
    private static readonly InfraSeamSets GlobalSets;

    /// <summary>
    /// The per-concern unions compare names with ordinal, case-sensitive equality, unlike the
    /// case-insensitive extension lookup.
    /// </summary>
    public static IReadOnlySet<string> DbTypes { get; }
    public static IReadOnlySet<string> ExternalApiTypes { get; }
    public static IReadOnlySet<string> QueueTypes { get; }
    public static IReadOnlySet<string> CacheTypes { get; }
    public static IReadOnlySet<string> StorageTypes { get; }
    public static IReadOnlySet<string> AuthTypes { get; }
    public static IReadOnlySet<string> JobTypes { get; }
    public static IReadOnlySet<string> DbBases { get; }
    public static IReadOnlySet<string> DbAnnotations { get; }
    public static IReadOnlySet<string> ApiBases { get; }
    public static IReadOnlySet<string> ApiTypes { get; }
    public static IReadOnlySet<string> ApiAnnotations { get; }
    public static IReadOnlySet<string> UiBases { get; }
    public static IReadOnlySet<string> AuthBases { get; }
    public static IReadOnlySet<string> AuthAnnotations { get; }
    public static IReadOnlySet<string> JobBases { get; }
    public static IReadOnlySet<string> JobAnnotations { get; }
    public static IReadOnlySet<string> QueueAnnotations { get; }
    public static IReadOnlySet<string> CacheAnnotations { get; }
    public static IReadOnlyList<SeamBucket> Buckets { get; }

    /// <summary>
    /// Label and Extensions are the same values as the BucketDefs entry; Sets is that bucket's own
    /// InfraSeamSets, which is also the value stored for each of its extensions.
    /// </summary>
    public sealed record SeamBucket(string Label, IReadOnlyList<string> Extensions, InfraSeamSets Sets);

    /// <summary>The cross-language set — undictionaried code answers this.</summary>
    public static InfraSeamSets Global => GlobalSets;

    // a path with no extension, or one no bucket claims, answers the global sets
    public static InfraSeamSets For(string? filePath)
    {
        // Null and empty paths share the global answer rather than throwing.
        if (string.IsNullOrEmpty(filePath))
        {
            return GlobalSets;
        }

        // For example, "src/App.Kt" yields ".Kt" and hits the Kotlin bucket, "Makefile" yields ""
        // and falls back to global, and "x.tar.gz" yields ".gz", which no bucket claims, so it
        // also falls back.
        var ext = Path.GetExtension(filePath);
        return ext.Length > 0 && ByExtension.TryGetValue(ext, out var sets) ? sets : GlobalSets;
    }

    /// <summary>
    /// Flattens one concern across all seam sets; repeated names collapse into a single entry.
    /// </summary>
    private static IReadOnlySet<string> Union(IEnumerable<InfraSeams> all, Func<InfraSeams, IReadOnlyList<string>> pick) =>
        all.SelectMany(pick).ToHashSet(StringComparer.Ordinal);

    static InfraCatalog()
    {
        // This list must stay in step with BucketDefs. A detector added only to BucketDefs would
        // get its own bucket yet be missing from Global and from every union property.
        List<InfraSeams> all = [.. CSharpStackDetector.ModuleSeams, .. JavaStackDetector.ModuleSeams, .. NodeStackDetector.ModuleSeams, .. PhpStackDetector.ModuleSeams, .. PythonStackDetector.ModuleSeams, .. ScalaStackDetector.ModuleSeams, .. KotlinStackDetector.ModuleSeams, .. DartStackDetector.ModuleSeams, GenericLanguageSeams];
        GlobalSets = new(all);
        List<SeamBucket> buckets = [];
        foreach (var (Label, Extensions, Seams) in BucketDefs)
        {
            // Each bucket is built only from its own language's seams, so a per-extension answer
            // never includes other languages' names.
            InfraSeamSets sets = new([.. Seams()]);
            buckets.Add(new SeamBucket(Label, Extensions, sets));
            foreach (var ext in Extensions)
            {
                // An extension listed in two buckets would map to whichever bucket comes later in
                // BucketDefs.
                ByExtension[ext] = sets;
            }
        }

        Buckets = buckets;
        // Each union is taken from the same list that GlobalSets was built from, so the two cover
        // the same names.
        DbTypes = Union(all, s => s.DbTypes);
        ExternalApiTypes = Union(all, s => s.ExternalApiTypes);
        QueueTypes = Union(all, s => s.QueueTypes);
        CacheTypes = Union(all, s => s.CacheTypes);
        StorageTypes = Union(all, s => s.StorageTypes);
        AuthTypes = Union(all, s => s.AuthTypes);
        JobTypes = Union(all, s => s.JobTypes);
        DbBases = Union(all, s => s.DbBases);
        DbAnnotations = Union(all, s => s.DbAnnotations);
        ApiBases = Union(all, s => s.ApiBases);
        ApiTypes = Union(all, s => s.ApiTypes);
        ApiAnnotations = Union(all, s => s.ApiAnnotations);
        UiBases = Union(all, s => s.UiBases);
        AuthBases = Union(all, s => s.AuthBases);
        AuthAnnotations = Union(all, s => s.AuthAnnotations);
        JobBases = Union(all, s => s.JobBases);
        JobAnnotations = Union(all, s => s.JobAnnotations);
        QueueAnnotations = Union(all, s => s.QueueAnnotations);
        CacheAnnotations = Union(all, s => s.CacheAnnotations);
    }
}
