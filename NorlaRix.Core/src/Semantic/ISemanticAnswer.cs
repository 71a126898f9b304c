namespace NorlaRix.Core.Semantic;

/// <summary>
/// The shared shape of an answer that may turn out to be a guess — the identity an app
/// is said to be, and the vocabulary and surface it is said to be made of.
///
/// Three things get written down eventually and corrected sometimes, and they were each
/// growing their own store, their own record, and their own staleness rule. An
/// archetype the user set and one the heuristic set must not carry different facts
/// about which is which.
///
/// Beyond tidiness it is <i>safety</i>: the generation gate is constant within one
/// backend's lifetime, so nothing it guards can ever be invalidated by use. A guess
/// survives from the run that made it into every run after, and cannot be dislodged
/// because there is nothing left to dislodge it. Only a <i>signal</i> can — and a path
/// is one, because it is something the source said. What the source did <i>not</i> say
/// is silence, and silence must never dislodge anything.
/// </summary>
public interface ISemanticAnswer
{
    /// <summary>
    /// A user edit is kept over any heuristic answer.
    /// </summary>
    bool IsUserEdited { get; }
    bool HasAnswer { get; }
    /// <summary>
    /// Compared against the current source to tell whether the answer went stale.
    /// </summary>
    string Fingerprint { get; }
    DomainVocabulary Vocabulary { get; }
}
