/*
 * Reports desktop and mobile UI surfaces of a Java project. Matches gates on case-insensitive
 * manifest substrings or on any .fxml file being present. Contribute then adds surfaces from the
 * dependency table, from FXML presence and, on deep passes, from types whose bases are known UI
 * classes.
 */
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks.Java.Generic;

namespace NorlaRix.Core.Stacks.Java.Desktop;

/// <summary>
/// Desktop / mobile UI: JavaFX (+FXML), Android, SWT. Source-level markup
/// references are the JavaFX/FXML indexer's job (<c>Indexer.FxmlIndexer</c>).
/// </summary>
internal sealed class DesktopModule : IJavaModule
{
    /// <summary>
    /// Each entry pairs a manifest token with a surface and a label; "androidx" maps to MobileUi
    /// while "com.android.application" maps to DesktopUi.
    /// </summary>
    private static readonly DepSignal[] Signals =
    [
        new("org.openjfx", ProjectSurface.DesktopUi, "JavaFX"),
        new("javafx", ProjectSurface.DesktopUi, "JavaFX"),
        new("com.android.application", ProjectSurface.DesktopUi, "Android"),
        new("androidx", ProjectSurface.MobileUi, "Android"),
        new("org.eclipse.swt", ProjectSurface.DesktopUi, "SWT"),
    ];

    public MarkupVocabulary Markup { get; } = new()
    {
        NonUserImportPrefixes = ["java.", "javafx."],
        TemplateSuffixes = [".fxml"],
    };

    /// <summary>
    /// The substring test is case-insensitive, so "android" also hits "androidx" and
    /// "com.android.application"; .fxml files alone are enough even with no manifest hit.
    /// </summary>
    public bool Matches(JavaContext ctx)
        => ctx.Manifest.Contains("javafx", StringComparison.OrdinalIgnoreCase)
        || ctx.Manifest.Contains("openjfx", StringComparison.OrdinalIgnoreCase)
        || ctx.Manifest.Contains("android", StringComparison.OrdinalIgnoreCase)
        || ctx.Manifest.Contains("eclipse.swt", StringComparison.OrdinalIgnoreCase)
        || ctx.Scan.Any("*.fxml");

    public void Contribute(JavaContext ctx, JavaModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (ctx.Scan.Any("*.fxml")) r.Surfaces.Add(ProjectSurface.DesktopUi, Confidence.Medium, ".fxml (JavaFX)");
        // Any type with one of these bases adds DesktopUi at High, including Android Activity and
        // Fragment.
        if (ctx.Deep && StackSignal.AnyBase(ctx.Types,
                "Application", "Activity", "AppCompatActivity", "JFrame", "JPanel", "JDialog", "Fragment", "Stage"))
            r.Surfaces.Add(ProjectSurface.DesktopUi, Confidence.High, "extends Application / Activity / JFrame");
    }
}
