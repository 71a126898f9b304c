namespace NorlaRix.Core.Abstractions;

/// <summary>
/// What project-count enforcement does, and only does, for the UI and the API — the
/// two gates a user reaches directly. Both gate on the same three questions, so the
/// shell and a consumer cannot disagree about what is allowed.
///
/// Only those two may consult this: a side gate that forbade re-mounting an existing
/// repo would point at a user who is licensed and blocked nonetheless.
/// </summary>
public interface IProjectAccess
{
    /// <summary>
    /// May a repository be brought in as a project — a new one, or a dormant one
    /// switched back in.
    ///
    /// Both are the same act once the licence has narrowed: one more project has to
    /// be held to mount either, so both are bounded by <see cref="PlanLimits.Projects"/>
    /// alike and neither is waved through.
    /// </summary>
    /// <remarks>
    /// Always the manager's own headroom — never <c>ProjectLimit - Projects.Count</c>
    /// alone, which is negative on a down-grade and trips the unlimited sentinel.
    /// </remarks>
    /// <remarks>
    /// A switch is allowed under the same licence as a fresh mount: both bring one more
    /// project somewhere it is not. Refusing the switch would only refuse a project that
    /// is already there and still paid for — a hard lock, which this design never takes.
    /// </remarks>
    AddDecision CanAddProject();

    /// <summary>
    /// The one project that is actually mounted, or <c>null</c> when none is.
    ///
    /// Which project the workspace holds and which project the manager calls remounted
    /// are two facts, and they are kept that way: the manager may still call a project
    /// mounted while its backend has since mounted another, and on a down-grade exactly
    /// one project sits beyond the entitled set.
    ///
    /// That over-cap project is the one that must never be switched away from. Switching
    /// it back stays "permitted" — refusing would mean a hard lock — but the workspace
    /// then opens a repository whose project is no longer present, and the result is a
    /// shell that loads fine and shows nothing at all.
    /// </summary>
    Guid? ActiveProjectId { get; }

    /// <summary>Whether <paramref name="projectId"/> sits beyond the entitled set.</summary>
    bool IsLocked(Guid projectId);

    /// <summary>
    /// Whether the active project may be switched to a different one.
    ///
    /// An interaction guard only: the lock badge disables the control, and a
    /// downgrade must not freeze the UI. Gating on this everywhere is what let a
    /// switch away from an over-cap project route silently.
    ///
    /// Code that <i>continues</i> on an existing project uses
    /// <see cref="ActiveProjectId"/> instead: this also goes false while the initial
    /// mount is still running, which says "do not switch" and answers "is the running
    /// project safe to act on" — and treating one as the other is exactly how asking
    /// an indexed repository from inside that installation was refused. Active but
    /// locked is the down-grade case, and it stays refused.
    /// </summary>
    bool CanSwitch { get; }

    /// <summary>
    /// Switch back to a project the manager still holds, if there is one.
    ///
    /// Defined as "already present" rather than by naming the over-cap project: it is
    /// the same rule, because the over-cap project is the only one flagged <c>locked</c>,
    /// which is what makes it the only one <c>switchProject</c> refuses.
    /// </summary>
    bool UseProject(Guid projectId);

    /// <summary>
    /// Raised whenever any of the answers above may have changed, so gates re-query rather than
    /// cache.
    /// </summary>
    event EventHandler? Changed;
}
