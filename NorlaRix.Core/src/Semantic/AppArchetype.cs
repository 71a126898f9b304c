using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.Semantic;

/// <summary>
/// What kind of program an application is, reduced to the part an explanation
/// needs: the shape, the language, and the handful of capabilities that change
/// what a finding <i>means</i>.
/// </summary>
/// <remarks>
/// <para>
/// <b>The prompt receives this, never the raw surface flags or the full stack
/// report.</b> <see cref="ProjectSurface"/> is a bag of flags and
/// <see cref="StackReport"/> carries far more than an explanation needs. One
/// small value of closed-set words is the whole input.
/// </para>
/// <para>
/// <b>What it adds beyond the individual findings.</b> The archetype is what lets
/// the model say that a finding matters much more for this particular program
/// without teaching any rule about any framework.
/// </para>
/// </remarks>
public sealed record AppArchetype(
    ArchetypeKind Kind,
    string Language,
    bool HasDatabase,
    bool CallsApi,
    bool HasJobs)
{
    /// <summary>Nothing was identified — an empty or unreadable tree. Explains nothing.</summary>
    public static AppArchetype Unknown { get; } = new(ArchetypeKind.Unknown, string.Empty, false, false, false);

    /// <summary>
    /// Depends only on Kind. From can return an Unknown kind that still has capability flags set,
    /// and this stays false for it.
    /// </summary>
    public bool IsKnown => Kind != ArchetypeKind.Unknown;

    /// <summary>
    /// Projects a stack report onto an archetype.
    /// </summary>
    /// <param name="stack">The identified stack, or null.</param>
    /// <remarks>
    /// <c>MobileUi</c> outranks <c>DesktopUi</c> deliberately — both are flags on
    /// one root, so the pick is a precedence choice, not an exclusion. The list is
    /// ordered most- to least-distinctive so the first match is the most
    /// informative reading.
    /// </remarks>
    public static AppArchetype From(StackReport? stack)
    {
        // A null or empty stack returns the shared Unknown instance without reading Surfaces or
        // Language.
        if (stack is null || stack.IsEmpty) return Unknown;

        // Surfaces is a flag set, so several surfaces can be set at once.
        var s = stack.Surfaces;
        // The first match wins, so a stack with both WebUi and ApiServer reads as WebFrontend.
        // Library is only a fallback for a non-blank language with none of these five surfaces. A
        // stack with neither stays Unknown.
        var kind =
            s.HasFlag(ProjectSurface.MobileUi) ? ArchetypeKind.MobileApp :
            s.HasFlag(ProjectSurface.DesktopUi) ? ArchetypeKind.DesktopApp :
            s.HasFlag(ProjectSurface.WebUi) ? ArchetypeKind.WebFrontend :
            s.HasFlag(ProjectSurface.ApiServer) ? ArchetypeKind.Service :
            s.HasFlag(ProjectSurface.Cli) ? ArchetypeKind.Cli :
            !string.IsNullOrWhiteSpace(stack.Language) ? ArchetypeKind.Library :
            ArchetypeKind.Unknown;

        // The capability flags are read apart from the kind, so even a Library can report a
        // database. The one exception is CallsApi, which is always false for a WebFrontend. A null
        // Language becomes an empty string.
        return new AppArchetype(
            kind,
            stack.Language ?? string.Empty,
            s.HasFlag(ProjectSurface.Database),
            s.HasFlag(ProjectSurface.ApiClient) && kind != ArchetypeKind.WebFrontend,
            s.HasFlag(ProjectSurface.Jobs));
    }
}

/// <summary>
/// The shape of an application — the first thing a reader asks about any program.
/// </summary>
public enum ArchetypeKind
{
    /// <summary>
    /// First member, so default(ArchetypeKind) is Unknown.
    /// </summary>
    Unknown,
    /// <summary>
    /// Declaration order sets no precedence here. From checks MobileApp before DesktopApp.
    /// </summary>
    DesktopApp,
    MobileApp,
    /// <summary>A web front end.</summary>
    WebFrontend,
    /// <summary>A service or API with no user interface of its own.</summary>
    Service,
    /// <summary>
    /// Chosen only when none of the UI or ApiServer surfaces is set.
    /// </summary>
    Cli,
    /// <summary>
    /// Chosen only when no surface matched but a language was identified.
    /// </summary>
    Library,
}
