using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;
using NorlaRix.Core.Semantic;
using NorlaRix.Core.Storage;
using NorlaRix.Desktop.Localization;

namespace NorlaRix.Desktop.Services;

/// <summary>Confirms a removal, drops the project's index with it, and offers the semantic
/// characterisation along for the ride while it still has one.</summary>
public sealed class ProjectRemovalService : IProjectRemovalService
{
    private readonly IProjectManager _projects;
    private readonly IConfirmationService _confirm;
    private readonly IFeatureGate _gate;
    private readonly IndexSweeper _sweeper;
    private readonly ISemanticStore _semantic;

    public ProjectRemovalService(IProjectManager projects, IConfirmationService confirm, IFeatureGate gate, IndexSweeper sweeper, ISemanticStore semantic)
    {
        _semantic = semantic;
        _projects = projects;
        _confirm = confirm;
        _gate = gate;
        _sweeper = sweeper;
    }

    public async Task<bool> RemoveAsync(Project project)
    {
        // The option is offered only when the project has a named characterisation to remove: a
        // checkbox on a project that never had words behind it would promise something that does
        // nothing.
        var carriesWords = _semantic.Load(project.Path).App is { HasName: true };

        var typed = await _confirm.ConfirmWithOptionAsync(
            Loc.Get("Confirm_RemoveProject_Title"),
            _gate.IsPro
                ? Loc.Format("Confirm_RemoveProject_Message", project.Name)
                : Loc.Format("Confirm_TypeToRemove_Message", project.Name),
            Loc.Get("Confirm_Remove"),
            optionText: carriesWords ? Loc.Get("Confirm_RemoveProject_AlsoAi") : string.Empty,
            destructive: true,
            requiredPhrase: _gate.IsPro ? null : project.Name,
            hint: _gate.IsPro ? null : Loc.Get("Confirm_TypeToRemove_Hint"),
            nudge: _gate.IsPro ? null : Loc.Get("Confirm_TypeToRemove_Pro"));

        if (!typed.Confirmed)
        {
            return false;
        }

        // The project leaves the list before any cleanup, so a failing sweep or semantic delete
        // cannot bring it back.
        _projects.Remove(project.Id);
        try
        {
            _sweeper.ForgetProject(project.Path);
        }
        catch
        {
            // Removing the index is best effort; the project itself is already gone.
        }

        if (typed.OptionChecked)
        {
            // Only on the person's explicit opt-in.
            _semantic.Delete(project.Path);
        }

        return true;
    }
}
