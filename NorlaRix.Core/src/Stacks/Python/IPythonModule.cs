using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Python;

/// <summary>
/// One family's contribution, run per module. A module carries its own four answers — the
/// spellings it speaks, the seams it names, the entry points it seats, and the vocabulary it
/// reads — so a consumer reads four lists and never keys a switch to the framework that spoke.
/// Matches runs before any node is read; nothing a rule moves away is parsed before the door.
/// Contribute writes into the walk's shared surface accumulator, so the report citations seat
/// through the same per-family ordering rule every stack already uses.
/// </summary>
internal interface IPythonModule
{
    /// <summary>
    /// Checked before anything is parsed; a false result means Contribute is never reached for this
    /// module.
    /// </summary>
    bool Matches(PythonContext ctx);
    void Contribute(PythonContext ctx, PythonModuleResult result);

    /// <summary>The spellings whose handler is seated by a registration rather than
    /// by a decorator or a base; the call walk defers these calls to the module.</summary>
    IReadOnlyCollection<string> DispatchedMarkers => Array.Empty<string>();
    InfraSeams Seams => InfraSeams.None;
    FrameworkEntryPoints EntryPoints => FrameworkEntryPoints.None;
    ReferenceVocabulary References => ReferenceVocabulary.None;
}
