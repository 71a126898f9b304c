using System.Runtime.CompilerServices;

namespace NorlaRix.Core.Relationships;

/// <summary>
/// A cross-app link point acknowledged but not followed.
///
/// Why Flow must state this out loud: a call that leaves the repository has
/// no "next line" to walk to, so without this a traversal would just end in
/// silence - indistinguishable from "checked, nothing there". The agent would
/// then keep investigating a path that exists, concluding it does not. Worse,
/// a seam could be missed without anyone confirming it was seen.
///
/// FarApp says what the other side is. KeptId is the canonical id of the
/// surviving end - deliberately not a path: a link has no file path on both
/// sides, and an agent GETs "get-code/k42" next where it scrolls to a line.
/// </summary>
/// <param name="FarApp">
/// The app on the other side. "a named app in another repository", or a
/// cross-namespace label alike - Flow makes no distinction, and the reason
/// text preceding it says what it guessed.
/// </param>
/// <param name="KeptId">
/// The canonical id of the surviving end: a LocalId for an app-wide link,
/// "Subject/LocalId" for a subject-bound one.
/// </param>
public sealed record SeveredLink(string FarApp, string KeptId);
