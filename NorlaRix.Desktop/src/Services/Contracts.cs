using Avalonia.Controls;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Advice;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Semantic;
using NorlaRix.Core.Stacks;
using NorlaRix.Semantic.Tasks.AppFeatures;
using NorlaRix.Semantic.Tasks.AppGuidance;
using NorlaRix.Semantic.Tasks.AppIdentity;

namespace NorlaRix.Desktop.Services;

// The contracts the composition root registers; each has one implementation beside it.

public interface INavigationService
{
    object? Current { get; }
    bool CanGoBack { get; }
    event EventHandler? CurrentChanged;
    void NavigateTo(object viewModel);
    void GoBack();
}

public interface IFolderPicker
{
    Task<FolderPick> PickAsync(string title);
}

public interface IProjectCreationService
{
    Task<Project?> CreateAsync();
    Task ShowLimitReachedAsync();
}

public interface IConfirmationService
{
    Task<bool> ConfirmAsync(string title, string message, string confirmText,
        bool destructive = false, string? icon = null, string? cancelText = null);

    Task<bool> ConfirmTypedAsync(string title, string message, string confirmText,
        string requiredPhrase, bool destructive = true, string? hint = null, string? nudge = null);

    Task<ConfirmAnswer> ConfirmWithOptionAsync(string title, string message, string confirmText,
        string optionText, bool optionDefault = false, string? requiredPhrase = null,
        bool destructive = true, string? hint = null, string? nudge = null);
}

public interface IFeedbackPrompt
{
    Task ShowAsync();
}

public interface IUpgradePrompt
{
    Task<bool> OfferAsync(string title, string message, string? confirmText = null);
}

public interface IProjectRemovalService
{
    Task<bool> RemoveAsync(Project project);
}

public interface IAgentLaunchService
{
    AgentLaunchOutcome Prepare(string projectPath, InstalledShell shell);
    void Cleanup(string? sessionId);
    string? ResolveMcpServer();
}

/// <summary>The quoting rules of the shell an agent command is typed into.</summary>
public enum AgentShellSyntax
{
    Posix,
    PowerShell,
    Cmd,
}

public interface ISemanticPrompt
{
    bool IsAvailable { get; }
    string ProviderName { get; }
    bool CanCompute { get; }
    IdentityPlan PlanFor(string repositoryPath, StackReport stack, RoleMap? roles = null);
    FeaturesPlan FeaturesPlanFor(string repositoryPath, StackReport stack, RoleMap? roles = null);
    Task<IdentityOutcome?> IdentifyAsync(string repositoryPath, StackReport stack, RoleMap? roles = null, CancellationToken ct = default);
    Task<FeaturesOutcome?> GroupFeaturesAsync(string repositoryPath, StackReport stack, RoleMap? roles = null, CancellationToken ct = default);
    GuidancePlan GuidancePlanFor(string repositoryPath, AdviceReport report);
    void DiscardGuidance(string repositoryPath);
    Task<GuidanceOutcome?> ExplainAsync(string repositoryPath, AdviceReport report, string? appName, string archetype, CancellationToken ct = default);
}
