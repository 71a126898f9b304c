using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// Judgement that a declared technology is a component, a library, or a tool.
///
/// Deliberately kept apart from <see cref="WebRole"/>: that answers one designed
/// question from one designed list, and folding this shorter one in there would
/// hand <c>PHP</c> a category it has never had — a language, which Discovery must
/// not confuse with anything.
/// </summary>
public enum TechnologyRole
{
    /// <summary>What the software <i>is</i> — Laravel, .NET Framework, WPF.</summary>
    Engine,
    /// <summary>Reused code — Newtonsoft.Json, Tokio.</summary>
    Library,
}
