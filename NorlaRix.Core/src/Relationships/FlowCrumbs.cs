namespace NorlaRix.Core.Relationships;

/// <summary>
/// One step of the breadcrumb rail: the label it shows and the focus the view would land on
/// if walked back to. The rail is wayfinding, and it must state its own acts;
/// a bare label repeated at every depth read as a radio group. Repeat labels are fine (two
/// Plants); hidden acts are not. App is not a tier of this pyramid: it is evidence grouped one
/// level up, so it rides the rail in front of Markets.
/// </summary>
public sealed record FlowStep(string Label, string Focus);

/// <param name="ContainerKey">
/// App's ProjectFlow.AppKey. Not a Path app_identity value; the two are related facts, not interchangeable.
/// </param>
public sealed record AppCrumb(string ContainerKey, string Label);
