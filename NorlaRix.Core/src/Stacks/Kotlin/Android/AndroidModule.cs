/*
 * Recognises an Android app inside a Kotlin project and reports what it uses. Matches accepts the
 * project when the manifest text mentions androidx or com.android, or when an AndroidManifest.xml
 * is present. Contribute always turns dependency names into surfaces through the Signals table.
 * Only in deep mode does it then walk the indexed types, skipping test files, to collect Room
 * entity classes and HTTP-verb annotated endpoints, and add ApiClient and Database surfaces with
 * their counts. The marker, entry-point and seam properties are fixed lists returned as they are.
 */
using S = NorlaRix.Core.Models.ProjectSurface;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Kotlin.Android;

internal sealed class AndroidModule : IKotlinModule
{
    /// <summary>
    /// Dependency names mapped to a surface and a display label; entries with S.None name a library
    /// without tying it to a surface, and androidx.lifecycle carries no label.
    /// </summary>
    private static readonly DepSignal[] Signals =
    [
        new("androidx", S.MobileUi, "Android"), new("com.android.application", S.MobileUi, "Android"),
        new("androidx.room", S.Database, "Room"), new("androidx.datastore", S.Database, "DataStore"),
        new("androidx.work", S.Jobs, "WorkManager"), new("androidx.navigation", S.MobileUi, "Navigation"),
        new("androidx.lifecycle", S.MobileUi), new("retrofit", S.ApiClient, "Retrofit"),
        new("okhttp", S.ApiClient, "OkHttp"), new("hilt", S.None, "Hilt"), new("dagger", S.None, "Dagger"),
        new("koin", S.None, "Koin"), new("firebase-auth", S.Auth, "Firebase Auth"),
        new("firebase-firestore", S.Database, "Firestore"), new("firebase-storage", S.ObjectStorage, "Firebase Storage"),
        new("firebase-messaging", S.MessageQueue, "Firebase Messaging"),
        new("glide", S.None, "Glide"), new("coil", S.None, "Coil"), new("timber", S.None, "Timber"),
        new("androidx.paging", S.None, "Paging"), new("accompanist", S.MobileUi, "Accompanist"),
        new("espresso", S.None, "Espresso"), new("robolectric", S.None, "Robolectric"),
        new("firebase-crashlytics", S.None, "Firebase Crashlytics"), new("firebase-analytics", S.None, "Firebase Analytics"),
        new("firebase-perf", S.None, "Firebase Performance"), new("kotlinx-coroutines", S.None, "Coroutines"),
        // Other data layers Room sits next to. (SQLite itself is ambiguous on Android:
        // Room sits on top of it, so it would make `Android` flip to `Generic`.)
        new("sqldelight", S.Database, "SQLDelight"), new("realm", S.Database, "Realm"),
    ];

    /// <summary>
    /// Limit handed to RouteText.AddEndpoint for the consumed endpoints collected in one Contribute
    /// pass.
    /// </summary>
    private const int Cap = 300;

    /// <summary>HTTP methods on a <c>@GET("path")</c> annotation.</summary>
    private static readonly HashSet<string> HttpVerbs = new(StringComparer.Ordinal)
        { "GET", "POST", "PUT", "PATCH", "DELETE", "HEAD", "OPTIONS" };

    /// <summary>
    /// Both manifest checks are case-insensitive substring tests on the whole manifest text, so a
    /// plugin id such as com.android.application matches through the com.android test.
    /// </summary>
    public bool Matches(KotlinContext ctx) =>
        ctx.Manifest.Contains("androidx", StringComparison.OrdinalIgnoreCase)
        || ctx.Manifest.Contains("com.android", StringComparison.OrdinalIgnoreCase)
        || ctx.Scan.Any("AndroidManifest.xml");

    public void Contribute(KotlinContext ctx, KotlinModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        // Without deep mode the result holds only the dependency signals.
        if (!ctx.Deep)
        {
            return;
        }

        // One set is shared by every AddEndpoint call in this pass, so duplicate endpoints are
        // checked across all types, not per type.
        var seenEndpoints = new HashSet<string>(StringComparer.Ordinal);
        foreach (TypeShape type in ctx.Types)
        {
            if (TestFiles.IsTest(type.FilePath))
            {
                continue;
            }

            // Only classes count, and HasAnnotation compares simple names case-sensitively, so
            // @Entity matches but @entity does not.
            if (type.Kind == SymbolKind.Class && HasAnnotation(type, "Entity"))
            {
                // Room: @Entity tables; relations are written in a Kotlin class body, which the
                // annotation parser never sees - so this is a Partial rung.
                r.Entities.Add(new DataEntity(type.Name, "Room", type.Fields.Select(f => f.Name).ToList(), [], type.FilePath));
            }

            foreach (DecoratorShape dec in type.Decorators)
            {
                // Upper-casing lets the HttpVerbs lookup accept a verb written in any case.
                string simple = RouteText.SimpleName(dec.Name).ToUpperInvariant();
                // A verb annotation without arguments has no path to record, so it is skipped.
                if (!HttpVerbs.Contains(simple) || dec.Args.Count == 0)
                {
                    continue;
                }

                // The first argument is split into a prefix and a path; only the path goes through
                // RoutePath, and then the prefix is put back in front.
                ConsumedUrl.Parts p = ConsumedUrl.Split(dec.Args[0]);
                RouteText.AddEndpoint(r.Consumed, seenEndpoints, Cap, simple, p.Prefix + RouteText.RoutePath(p.Path), type.Name, type.FilePath, EndpointOrigin.Handler);
            }
        }

        // The count covers the whole r.Consumed list and picks the plural: 1 gives "1 Retrofit
        // endpoint", 3 gives "3 Retrofit endpoints".
        if (r.Consumed.Count > 0)
        {
            r.Surfaces.Add(S.ApiClient, Confidence.High, $"{r.Consumed.Count} Retrofit endpoint{(r.Consumed.Count == 1 ? "" : "s")}");
        }

        if (r.Entities.Count > 0)
        {
            // Same pattern for entities: 1 gives "1 Room entity", 2 gives "2 Room entities".
            r.Surfaces.Add(S.Database, Confidence.High, $"{r.Entities.Count} Room entit{(r.Entities.Count == 1 ? "y" : "ies")}");
        }
    }

    /// <summary>
    /// True when any annotation's simple name equals the given name exactly.
    /// </summary>
    private static bool HasAnnotation(TypeShape t, string name) =>
        t.Annotations.Any(a => string.Equals(RouteText.SimpleName(a), name, StringComparison.Ordinal));

    /// <summary>Android lifecycle callbacks are implicit calls from no caller the index sees.</summary>
    public IReadOnlyCollection<string> DispatchedMarkers { get; } =
    [
        // Activity / Fragment / View
        "onCreate", "onStart", "onResume", "onPause", "onStop", "onDestroy", "onRestart",
        "onCreateView", "onViewCreated", "onDestroyView", "onSaveInstanceState", "onActivityResult",
        // Service / BroadcastReceiver / ViewModel
        "onBind", "onUnbind", "onStartCommand", "onReceive", "onCleared",
        // UI callbacks and permissions
        "onBackPressed", "onCreateOptionsMenu", "onOptionsItemSelected", "onRequestPermissionsResult",
        // Hilt/Dagger wiring and annotations the index inlines as calls
        "Provides", "Binds", "Inject", "HiltAndroidApp", "AndroidEntryPoint", "HiltViewModel",
        "InstallIn", "Module",
        // Room DAO markers
        "Query", "Insert", "Update", "Delete", "Upsert", "Transaction",
        // Retrofit annotation markers
        "GET", "POST", "PUT", "DELETE", "PATCH", "HEAD", "OPTIONS",
        // WorkManager
        "doWork", "startWork",
    ];

    /// <summary>
    /// A narrower set than DispatchedMarkers: only lifecycle method names, without the annotation
    /// markers.
    /// </summary>
    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        LifecycleMethods =
        [
            "onCreate", "onStart", "onResume", "onPause", "onStop", "onDestroy", "onCreateView",
            "onViewCreated", "onBind", "onReceive", "onCleared", "doWork",
        ],
    };

    /// <summary>
    /// Android type names grouped by infrastructure role; RoomDatabase is listed both as a database
    /// type and as a database base class.
    /// </summary>
    public InfraSeams Seams { get; } = new()
    {
        DbTypes = ["RoomDatabase", "SupportSQLiteDatabase", "SharedPreferences", "DataStore"], DbBases = ["RoomDatabase"], ExternalApiTypes = ["Retrofit", "OkHttpClient", "HttpClient", "Call", "Response"],
        UiBases = ["Activity", "AppCompatActivity", "ComponentActivity", "Fragment", "DialogFragment"],
        JobTypes = ["WorkManager", "JobScheduler", "AlarmManager"], JobBases = ["Worker", "CoroutineWorker", "ListenableWorker", "JobService"],
        AuthTypes = ["FirebaseAuth", "BiometricPrompt", "AccountManager"], StorageTypes = ["FirebaseStorage"],
        QueueTypes = ["FirebaseMessaging"],
    };
}
