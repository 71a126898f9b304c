/*
 * Decides whether a C# project uses a desktop UI framework and reports the DesktopUi surface from
 * three kinds of evidence. Matches is a quick gate on manifest text or markup files. Contribute
 * then records the frameworks named in the manifest at high confidence and markup files at medium
 * confidence. Only when deep analysis is on does it also record types deriving from known UI base
 * classes, at high confidence. Markers and Signals hold the same six manifest fragments: the first
 * is used for detection, the second for labelled surfaces.
 */
using NorlaRix.Core.DataModel;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;
using NorlaRix.Core.Stacks.CSharp;

namespace NorlaRix.Core.Stacks.CSharp.Desktop;

/// <summary>Desktop UI frameworks (Avalonia, MAUI, WPF, WinForms, WinUI/Uno). The framework signal comes from the
/// manifest; markup files and, with deep analysis, UI base classes add to it.</summary>
internal sealed class DesktopModule : ICSharpModule
{
    /// <summary>
    /// Lower-case fragments searched case-insensitively anywhere in the manifest text, so a package
    /// named Avalonia.Desktop matches "avalonia" and a &lt;UseWPF&gt; property matches "usewpf".
    /// </summary>
    private static readonly string[] Markers =
    [
        "avalonia", "microsoft.maui", "usewpf", "usewindowsforms", "microsoft.windowsappsdk", "uno.ui"
    ];

    /// <summary>
    /// Each fragment maps to a surface and a display name; the MAUI entry is the only one that also
    /// adds MobileUi.
    /// </summary>
    private static readonly DepSignal[] Signals =
    [
        new DepSignal("avalonia", ProjectSurface.DesktopUi, "Avalonia"),
        new DepSignal("microsoft.maui", ProjectSurface.DesktopUi | ProjectSurface.MobileUi, ".NET MAUI"),
        new DepSignal("usewpf", ProjectSurface.DesktopUi, "WPF"),
        new DepSignal("usewindowsforms", ProjectSurface.DesktopUi, "WinForms"),
        new DepSignal("microsoft.windowsappsdk", ProjectSurface.DesktopUi, "WinUI 3"),
        new DepSignal("uno.ui", ProjectSurface.DesktopUi, "Uno")
    ];

    /// <summary>Desktop view-models follow the same ViewModel conventions plus the Community Toolkit attributes.</summary>
    public IReadOnlyCollection<string> DispatchedMarkers { get; } = ["RelayCommand", "ObservableProperty"];

    /// <summary>Property-change notification is framework plumbing on every desktop view-model.</summary>
    public IReadOnlyCollection<string> StdlibMethods { get; } = [
        "OnPropertyChanged", "OnPropertyChanging", "RaisePropertyChanged", "RaisePropertyChanging",
        "NotifyPropertyChanged", "SetProperty", "RaiseAndSetIfChanged"
    ];

    public InfraSeams Seams { get; } = new() { UiBases = ["Window", "UserControl", "Application", "Control", "TemplatedControl", "Page", "Form", "ContentPage"] };

    /// <summary>
    /// Event names are bare, e.g. Click rather than Button.Click, and cover routed, tree and
    /// WinForms mouse events.
    /// </summary>
    public MarkupVocabulary Markup { get; } = new()
    {
        TemplateSuffixes = [".axaml", ".xaml"],
        ViewEvents =
        [
            // WPF / UWP / MAUI routed events
            "Click", "Checked", "Unchecked", "Indeterminate", "Tapped", "DoubleTapped", "Holding",
            "PointerPressed", "PointerReleased", "PointerMoved", "PointerEntered", "PointerExited",
            "PointerWheelChanged", "PointerCaptureLost",
            "KeyDown", "KeyUp", "TextInput", "TextChanged",
            "GotFocus", "LostFocus", "GotKeyboardFocus", "LostKeyboardFocus",
            "SelectionChanged", "SelectedItemChanged", "ValueChanged", "IsCheckedChanged",
            "Loaded", "Unloaded", "Initialized", "DataContextChanged", "LayoutUpdated",
            // Avalonia tree events
            "AttachedToVisualTree", "DetachedFromVisualTree", "AttachedToLogicalTree", "DetachedFromLogicalTree",
            "Opened", "Closed", "Closing", "Activated", "Deactivated",
            "Expanded", "Collapsed", "Scroll", "ScrollChanged",
            "DragEnter", "DragLeave", "DragOver", "Drop",
            // WinForms
            "MouseEnter", "MouseLeave", "MouseDown", "MouseUp", "MouseMove", "MouseDoubleClick", "MouseWheel",
            // shared
            "Completed", "Tick", "Submit"
        ]
    };

    /// <summary>
    /// Returns true on the first manifest fragment found; the markup scan runs only when none of
    /// the fragments occurs.
    /// </summary>
    public bool Matches(CSharpContext ctx)
        => Markers.Any(m => ctx.Manifest.Contains(m, StringComparison.OrdinalIgnoreCase))
           || HasMarkup(ctx);

    public void Contribute(CSharpContext ctx, CSharpModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);

        // Markup alone names no framework, so it adds only a generic medium-confidence entry.
        if (HasMarkup(ctx))
        {
            r.Surfaces.Add(ProjectSurface.DesktopUi, Confidence.Medium, "XAML/AXAML markup");
        }

        // Base-class evidence comes from ctx.Types, which is consulted only in deep mode.
        if (ctx.Deep && StackSignal.AnyBase(ctx.Types, ["Window", "UserControl", "Application", "Control", "TemplatedControl", "Page", "Form", "ContentPage", "Frame"]))
        {
            r.Surfaces.Add(ProjectSurface.DesktopUi, Confidence.High, ": Window / UserControl / Application");
        }
    }

    /// <summary>
    /// Both .axaml and .xaml files count; the second pattern is tried only when the first finds
    /// nothing.
    /// </summary>
    private static bool HasMarkup(CSharpContext ctx)
        => ctx.Scan.Any("*.axaml") || ctx.Scan.Any("*.xaml");
}
