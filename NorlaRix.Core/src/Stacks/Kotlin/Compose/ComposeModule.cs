/*
 * Detects Jetpack Compose and, in deep mode, lists its navigation routes. Matches accepts the
 * project when the manifest mentions compose or any file contains @Composable. Contribute reports
 * dependency surfaces, then collects routes from composable("route") calls outside test files, one
 * per distinct path, and adds a MobileUi surface with their count.
 */
using S = NorlaRix.Core.Models.ProjectSurface;
using System.IO;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Kotlin.Compose;

internal sealed class ComposeModule : IKotlinModule
{
    /// <summary>
    /// The multiplatform entries combine two surfaces with a bitwise OR.
    /// </summary>
    private static readonly DepSignal[] Signals =
    [
        new("compose-ui", S.MobileUi, "Jetpack Compose"), new("androidx.compose", S.MobileUi, "Jetpack Compose"),
        new("compose-material3", S.MobileUi, "Material 3"), new("compose-material", S.MobileUi),
        new("navigation-compose", S.MobileUi, "Navigation Compose"), new("hilt-navigation-compose", S.MobileUi),
        new("compose-multiplatform", S.DesktopUi | S.MobileUi, "Compose Multiplatform"), new("org.jetbrains.compose", S.DesktopUi | S.MobileUi, "Compose Multiplatform"),
    ];

    /// <summary>
    /// Once r.PageRoutes holds this many entries, the call-site scan stops.
    /// </summary>
    private const int Cap = 200;

    public bool Matches(KotlinContext ctx)
    {
        return ctx.Manifest.Contains("compose", StringComparison.OrdinalIgnoreCase)
            || ctx.Files.Any(f => f.Text.Contains("@Composable", StringComparison.Ordinal));
    }

    public void Contribute(KotlinContext ctx, KotlinModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (!ctx.Deep)
        {
            return;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        const string RouteCall = "composable"; // NavHost: composable("route") { Screen(...) }
        foreach (CallFact call in ctx.CallSites)
        {
            // The check reads the whole r.PageRoutes list, so routes already present count toward
            // the cap.
            if (r.PageRoutes.Count >= Cap)
            {
                break;
            }
            if (!string.Equals(call.Method, RouteCall, StringComparison.Ordinal) || call.StringArgs.Count == 0 || TestFiles.IsTest(call.FilePath))
            {
                continue;
            }

            string path = RouteText.RoutePath(call.StringArgs[0]);
            // Deduplication uses the normalised path; the page name is the calling file's name
            // without extension, for example NavGraph for ui/NavGraph.kt.
            if (seen.Add(path))
            {
                r.PageRoutes.Add(new PageRoute(path, Path.GetFileNameWithoutExtension(call.FilePath), "Navigation Compose", call.FilePath));
            }
        }

        // Plural as elsewhere: 1 gives "1 Compose route", 4 gives "4 Compose routes".
        if (r.PageRoutes.Count > 0)
        {
            r.Surfaces.Add(S.MobileUi, Confidence.High, $"{r.PageRoutes.Count} Compose route{(r.PageRoutes.Count == 1 ? "" : "s")}");
        }
    }

    public IReadOnlyCollection<string> DispatchedMarkers { get; } =
        ["Composable", "Preview", "PreviewParameter", "OptIn", "ExperimentalMaterial3Api"];

    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        LifecycleMethods = ["setContent", "Content"],
        RouterFiles = ["NavGraph.kt", "Navigation.kt", "NavHost.kt", "Destinations.kt"],
    };
}
