/*
 * Runs the three opt-in semantic actions (identifying an app, grouping its features and explaining
 * advice findings), each through the same sequence before handing off to its task service. Every
 * action first asks the service's plan whether anything can be computed, then asks the scope gate,
 * then shows a confirmation listing what will be sent, and only on a yes calls RefreshAsync. Any
 * refusal along the way ends with null, so callers cannot tell which step stopped it. PlanFor,
 * FeaturesPlanFor, GuidancePlanFor and DiscardGuidance pass straight through to the services.
 */
using System.Text;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Advice;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Semantic;
using NorlaRix.Core.Stacks;
using NorlaRix.Desktop.Localization;
using NorlaRix.Semantic.Tasks.AppFeatures;
using NorlaRix.Semantic.Tasks.AppGuidance;
using NorlaRix.Semantic.Tasks.AppIdentity;

namespace NorlaRix.Desktop.Services;

public sealed class SemanticPrompt : ISemanticPrompt
{
    private readonly AppIdentityService _identity;
    private readonly AppFeaturesService _features;
    private readonly AppGuidanceService _guidance;
    private readonly IConfirmationService _confirmations;
    private readonly SemanticScopeGate _gate;

    public SemanticPrompt(AppIdentityService identity, AppFeaturesService features, AppGuidanceService guidance,
        IConfirmationService confirmations, SemanticScopeGate gate)
    {
        _identity = identity;
        _features = features;
        _guidance = guidance;
        _confirmations = confirmations;
        _gate = gate;
    }

    /// <summary>
    /// Availability and the provider name both come from the identity service's provider, and the
    /// preview intros use that same name even for the features and guidance flows.
    /// </summary>
    public bool IsAvailable => _identity.Provider.IsAvailable;

    public string ProviderName => _identity.Provider.DisplayName;

    public bool CanCompute => _gate.CanCompute;

    public IdentityPlan PlanFor(string repositoryPath, StackReport stack, RoleMap? roles = null)
        => _identity.Plan(repositoryPath, stack, roles);

    public FeaturesPlan FeaturesPlanFor(string repositoryPath, StackReport stack, RoleMap? roles = null)
        => _features.Plan(repositoryPath, stack, roles);

    public async Task<IdentityOutcome?> IdentifyAsync(
        string repositoryPath,
        StackReport stack,
        RoleMap? roles = null,
        CancellationToken ct = default)
    {
        // Checking the plan before the gate means a repository with nothing to compute returns
        // null without an upgrade offer or a dialog.
        var plan = _identity.Plan(repositoryPath, stack, roles);
        if (!plan.CanCompute) { return null; }

        // When the gate refuses, AllowedAsync has already shown the upgrade offer; this still
        // returns null even if the viewer accepts it, so the action has to be started again.
        var allowed = await AllowedAsync();
        if (!allowed) { return null; }

        // The vocabulary is built only to preview it in the dialog; RefreshAsync is given the
        // stack and roles, not this object.
        var vocabulary = DomainVocabularyReader.From(stack, roles);
        if (!await _confirmations.ConfirmAsync(
                Loc.Get("Identify_Title"),
                Preview(vocabulary, Loc.Format("Identify_Body_Intro", ProviderName)),
                Loc.Get("Identify_Confirm"),
                icon: "fa-solid fa-wand-magic-sparkles"))
        {
            return null;
        }

        // The token is only passed on here; the plan, gate and dialog steps do not observe it.
        return await _identity.RefreshAsync(repositoryPath, stack, roles: roles, ct: ct);
    }

    public async Task<FeaturesOutcome?> GroupFeaturesAsync(
        string repositoryPath,
        StackReport stack,
        RoleMap? roles = null,
        CancellationToken ct = default)
    {
        var plan = _features.Plan(repositoryPath, stack, roles);
        if (!plan.CanCompute) { return null; }

        var allowed = await AllowedAsync();
        if (!allowed) { return null; }

        var vocabulary = DomainVocabularyReader.From(stack, roles);
        if (!await _confirmations.ConfirmAsync(
                Loc.Get("Features_Title"),
                Preview(vocabulary, Loc.Format("Features_Body_Intro", ProviderName)),
                Loc.Get("Features_Confirm"),
                icon: "fa-solid fa-layer-group"))
        {
            return null;
        }

        return await _features.RefreshAsync(repositoryPath, stack, roles: roles, ct: ct);
    }

    public GuidancePlan GuidancePlanFor(string repositoryPath, AdviceReport report)
        => _guidance.Plan(repositoryPath, report);

    public void DiscardGuidance(string repositoryPath) => _guidance.Discard(repositoryPath);

    public async Task<GuidanceOutcome?> ExplainAsync(
        string repositoryPath,
        AdviceReport report,
        string? appName,
        string archetype,
        CancellationToken ct = default)
    {
        var plan = _guidance.Plan(repositoryPath, report);
        if (!plan.CanCompute) { return null; }

        var allowed = await AllowedAsync();
        if (!allowed) { return null; }

        // Guidance previews the findings rather than a domain vocabulary, so it uses
        // GuidancePreview instead of Preview.
        if (!await _confirmations.ConfirmAsync(
                Loc.Get("Guidance_Title"),
                GuidancePreview(report, appName, archetype),
                Loc.Get("Guidance_Confirm"),
                icon: "fa-solid fa-wand-magic-sparkles"))
        {
            return null;
        }

        return await _guidance.RefreshAsync(repositoryPath, report, appName, archetype, ct: ct);
    }

    /// <summary>
    /// Names the subject and the findings about to go, with up to three files each.
    /// </summary>
    private string GuidancePreview(AdviceReport report, string? appName, string archetype)
    {
        var preview = new StringBuilder();
        preview.AppendLine(Loc.Format("Guidance_Body_Intro", ProviderName));
        preview.AppendLine();

        // appName wins when it has non-blank text, otherwise archetype is named; when both are
        // blank the subject line is left out.
        var subject = string.IsNullOrWhiteSpace(appName) ? archetype : appName;
        if (!string.IsNullOrWhiteSpace(subject))
        {
            preview.AppendLine($"{Loc.Get("Guidance_Body_App")}  {subject}");
        }

        // A null report or null Findings yields no bullet lines, leaving just the intro and the
        // closing note.
        foreach (var finding in report?.Findings ?? Array.Empty<AdviceFinding>())
        {
            var check = AdviceCatalog.Find(finding.CheckId);
            // Entries with no file are dropped before the cap, so with five entries of which the
            // first two lack a file, the third, fourth and fifth files are shown.
            var files = finding.Evidence
                .Where(e => !string.IsNullOrEmpty(e.File))
                .Select(e => e.File!)
                .Take(3)
                .ToList();

            // The catalog title is shown when the check id is known, otherwise the raw id; the
            // number in parentheses is the finding's Count, not the number of files listed.
            preview.AppendLine(
                $"• {check?.Title ?? finding.CheckId} ({finding.Count})" +
                (files.Count == 0 ? string.Empty : "  —  " + string.Join(", ", files)));
        }

        preview.AppendLine();
        preview.Append(Loc.Get("Guidance_Body_NotSent"));
        return preview.ToString();
    }

    private async Task<bool> AllowedAsync()
    {
        // OfferAsync's answer is ignored, so a refused gate always yields false here.
        if (_gate.CanCompute) { return true; }
        await _gate.OfferAsync();
        return false;
    }

    /// <summary>
    /// Names what is about to go, section by section, showing at most six values in each.
    /// </summary>
    private static string Preview(DomainVocabulary vocabulary, string intro)
    {
        var preview = new StringBuilder();
        preview.AppendLine(intro);
        preview.AppendLine();

        // Lists that are empty or hold only null or blank text add no line; otherwise the first
        // six values are joined and the rest counted, so nine entities show six names plus
        // Identify_Body_More formatted with 3.
        void Section(StringBuilder into, string label, IReadOnlyList<string> values)
        {
            if (values.Count == 0 || values.All(string.IsNullOrWhiteSpace)) { return; }
            var shown = string.Join(", ", values.Take(6));
            var more = values.Count > 6 ? Loc.Format("Identify_Body_More", values.Count - 6) : string.Empty;
            into.AppendLine($"{label}  {shown}{more}");
        }

        // Language and surfaces are single values wrapped in one-element lists so they share
        // Section's blank check and formatting.
        Section(preview, Loc.Get("Identify_Body_Language"), [vocabulary.Language]);
        Section(preview, Loc.Get("Identify_Body_Surfaces"), [vocabulary.Surfaces]);
        Section(preview, Loc.Get("Identify_Body_Frameworks"), vocabulary.Frameworks);
        Section(preview, Loc.Get("Identify_Body_Entities"), vocabulary.Entities);
        Section(preview, Loc.Get("Identify_Body_Routes"), vocabulary.Routes);
        Section(preview, Loc.Get("Identify_Body_Pages"), vocabulary.Pages);
        Section(preview, Loc.Get("Identify_Body_Screens"), vocabulary.Screens);
        Section(preview, Loc.Get("Identify_Body_Apps"), vocabulary.Apps);

        preview.AppendLine();
        preview.Append(Loc.Get("Identify_Body_NotSent"));
        return preview.ToString();
    }
}
