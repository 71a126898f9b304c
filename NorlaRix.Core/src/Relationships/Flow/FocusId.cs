using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships.Boundaries;

namespace NorlaRix.Core.Relationships.Flow;

/// <summary>
/// Grammar of the narration <c>focus</c> dial — ONE place that knows what the tokens are and what
/// they MEAN, instead of <c>role:Controller</c> (structural filter) reading differently from
/// <c>infra:Database</c> (external seam) at five call sites.
/// <para>
/// Surface (<c>focus</c> is a plain string):
/// </para>
/// <list type="bullet">
/// <item><description><c>""</c> or omitted — the overview. On a multi-app repo, the cross-app Brief;
/// on a one-app repo, the app-wide flow picture of that app's role clusters.</description></item>
/// <item><description><c>app</c> — THIS repository's role clusters.</description></item>
/// <item><description><c>app:&lt;root&gt;</c> — ONE application's role clusters.</description></item>
/// <item><description><c>features</c> — the declared vocabulary's overview: every feature and the
/// dependencies between them.</description></item>
/// <item><description><c>feature:&lt;Name&gt;</c> — ONE feature drilled. An undeclared name prints
/// the declared ones.</description></item>
/// <item><description><c>role:&lt;Role&gt;</c> — that <em>kind</em> of code and its direct
/// neighbours.</description></item>
/// <item><description><c>files:role:&lt;Role&gt;</c> — every file of that role.</description></item>
/// <item><description><c>infra:&lt;seam&gt;</c> — one seam drilled: who touches it.</description></item>
/// <item><description><c>user</c> — the whole connected app.</description></item>
/// <item><description><c>apps</c> — every app in the repository and the API contracts
/// between them.</description></item>
/// <item><description>A LITERAL boundary name — <c>Database</c>, <c>Messaging</c>, <c>Email</c>,
/// <c>Filesystem</c>, <c>Cache</c> — drills that boundary.</description></item>
/// </list>
/// <para>
/// Anything else — including a wrong-case <c>Role:Controller</c> — renders NOTHING rather than
/// silently decaying to the overview (an agent that invents a token must be told it's wrong).
/// </para>
/// </summary>
public static class FocusId
{
    /// <summary>The focus that scopes the diagram to this repository's application role clusters.</summary>
    public const string App = "app";

    /// <summary>
    /// The view of every app and the contracts between them.
    /// </summary>
    public const string Apps = "apps";

    /// <summary>The focus prefix for exactly one application: <c>app:&lt;container-key&gt;</c>.</summary>
    public const string AppPrefix = "app:";

    /// <summary>The vocabulary's overview — every declared feature.</summary>
    public const string Features = "features";

    /// <summary>The focus prefix for one declared feature: <c>feature:&lt;Name&gt;</c>.</summary>
    public const string FeaturePrefix = "feature:";

    /// <summary>
    /// The whole connected app.
    /// </summary>
    public const string User = "user";

    /// <summary>The narration focus prefix for one symbol ROLE: <c>role:&lt;Role&gt;</c>.</summary>
    public const string RolePrefix = "role:";

    /// <summary>The analyser role prefix whose answer is files only, never diagram structure.</summary>
    public const string RoleFilesPrefix = "files:role:";

    /// <summary>Top local applications this one app consumes, from the bounded graph-link view.</summary>
    public const string OtherAppsIn = "apps:other:in";

    /// <summary>Top local applications consuming this one app, from the bounded graph-link view.</summary>
    public const string OtherAppsOut = "apps:other:out";

    /// <summary>The focus vocabulary spelled out, in one place, so every surface that describes the
    /// dial shares ONE statement of it.</summary>
    public const string Vocabulary = "omitted = Overview; '" + Apps + "' = every app in the repository and the API contracts between them; '" + App + "' = this repository's role clusters; '" + AppPrefix + "<root>' = ONE app's role clusters; '" + Features + "' = every feature and the dependencies between them; '" + FeaturePrefix + "<Name>' = ONE feature's files; '" + RolePrefix + "<Role>' = that role's neighbours; '" + RoleFilesPrefix + "<Role>' = every file of that role; 'infra:<seam>' = who touches that seam; 'user' = the whole connected app.";

    /// <summary>The focus string that drills one symbol role.</summary>
    public static string ForRole(SymbolRole role) => NodeStyleCatalog.KindOf(role);

    /// <summary>The focus analyser path whose response is only matching file pointers.</summary>
    public static string ForRoleFiles(SymbolRole role) => RoleFilesPrefix + role;

    /// <summary>The focus that drills one application: <c>app:&lt;container-key&gt;</c>.</summary>
    public static string ForApp(string containerKey) => AppPrefix + containerKey;

    /// <summary>The focus that drills one declared feature: <c>feature:&lt;Name&gt;</c>.</summary>
    public static string ForFeature(string featureName) => FeaturePrefix + featureName;

    /// <summary>
    /// Null and "" both mean the overview. Whitespace does not.
    /// </summary>
    public static bool IsOverview(string? focus) => string.IsNullOrEmpty(focus);

    /// <summary>The <c>app</c> focus: this repository's application role clusters.</summary>
    public static bool IsApp(string? focus) => focus == App;

    public static bool IsUser(string? focus) => focus == User;

    /// <summary>A single-application subject from either the <c>app</c> focus (this
    /// repository's only/root app) or <c>app:&lt;key&gt;</c> (one selected app). Exact prefix — never a
    /// substring match, so <c>"applications"</c> is not an app focus.</summary>
    public static bool IsAnyApp(string? focus)
        => IsApp(focus) || TryApp(focus, out _);

    /// <summary>The repository connection view.</summary>
    public static bool IsApps(string? focus) => focus == Apps;

    /// <summary>The declared-vocabulary overview (<c>features</c>).</summary>
    public static bool IsFeatures(string? focus) => focus == Features;

    /// <summary>The focused feature's name, or <see langword="null"/> (e.g. <c>App/Features/Home</c>).
    /// The name is NOT validated against the declared vocabulary.</summary>
    public static bool TryFeature(string? focus, out string featureName)
    {
        featureName = string.Empty;
        // A bare "feature:" yields false and an empty name.
        if (focus is null || !focus.StartsWith(FeaturePrefix, StringComparison.Ordinal)) return false;
        featureName = focus[FeaturePrefix.Length..];
        return featureName.Length > 0;
    }

    /// <summary>An <c>app:&lt;container-key&gt;</c> focus — one application of a repository.</summary>
    public static bool TryApp(string? focus, out string containerKey)
    {
        containerKey = string.Empty;
        if (focus is null || !focus.StartsWith(AppPrefix, StringComparison.Ordinal)) return false;
        // Comparison is ordinal and case-sensitive, so "App:x" is not an app focus.
        containerKey = focus[AppPrefix.Length..];
        return containerKey.Length > 0;
    }

    /// <summary>The exact-role drill.</summary>
    public static bool TryRole(string? focus, out SymbolRole role)
    {
        role = SymbolRole.Plain;
        if (!IsRole(focus)) return false;
        // Enum.TryParse here is case-sensitive, but it also accepts numeric strings such as
        // "role:3". It sets role to the default when it fails.
        return Enum.TryParse(focus![RolePrefix.Length..], out role);
    }

    /// <summary>The exact-role analyser path. Separate from <see cref="IsRole"/> so the graph-unit
    /// <c>role:&lt;Role&gt;</c> parser is not broadened into a contradictory two-output grammar.</summary>
    public static bool TryRoleFiles(string? focus, out SymbolRole role)
    {
        role = SymbolRole.Plain;
        // "files:role:" does not start with "role:", so IsRole stays false for the files path.
        return focus is not null
            && focus.StartsWith(RoleFilesPrefix, StringComparison.Ordinal)
            && Enum.TryParse(focus[RoleFilesPrefix.Length..], out role);
    }

    /// <summary>An app focus or a subject drill — a clustered picture.</summary>
    public static bool IsClustered(string? focus)
        => IsAnyApp(focus) || IsSubjectDrill(focus);

    /// <summary>Whether the focus drills one subject: a boundary by name or a symbol role (but not
    /// the files-only role path).</summary>
    public static bool IsSubjectDrill(string? focus) =>
        IsBoundary(focus) || (IsRole(focus) && !focus!.StartsWith(RoleFilesPrefix, StringComparison.Ordinal));

    /// <summary>Whether the focus drills a boundary by name (case-sensitive — matches the model's
    /// <c>BoundaryKind</c> strings).</summary>
    public static bool IsBoundary(string? focus) => focus is not null && BoundaryCatalog.IsBoundaryId(focus);

    /// <summary>Whether the focus drills a symbol role ("role:&lt;SymbolRole&gt;"). Matching names
    /// no symbol renders nothing — naming the wrong kind of code must show an empty picture, not
    /// silently show the whole one.</summary>
    public static bool IsRole(string? focus) =>
        focus is not null && focus.StartsWith(RolePrefix, StringComparison.Ordinal);
}
