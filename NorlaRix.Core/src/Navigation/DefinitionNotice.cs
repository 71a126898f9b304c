namespace NorlaRix.Core.Navigation;

/// <param name="Title">
/// Shown as a tooltip when hovering a member chunk.
/// E.g. "InnoSetup API" or "Unreal Engine API".
/// </param>
/// <param name="Symbol">
/// The fully-qualified name of the class/record that is virtual,
/// E.g. "TWizardForm", "FAppEventObserver", "UStaticMesh".
/// </param>
/// <param name="Detail">
/// Shown in the tooltip body, for example:
/// "IInterface: AddRef, Release (pure virtual)".
/// Lists the specific methods that are virtual.
/// </param>
/// <param name="Evidence">
/// A single line of actual source that confirms why this is flagged,
/// for example:
/// "IInterface = interface"
/// or "virtual void AddRef;"
/// </param>
/// <param name="IsExternal">
/// True for built-in / third-party virtual members,
/// false for virtual members defined inside the currently open file(local code).
/// </param>
public sealed record DefinitionNotice(
    string Title,
    string Symbol,
    string Detail,
    string Evidence,
    bool IsExternal);
