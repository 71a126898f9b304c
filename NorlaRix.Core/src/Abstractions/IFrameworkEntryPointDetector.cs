using NorlaRix.Core.Models;

namespace NorlaRix.Core.Abstractions;

/// <summary>
/// Framework-aware entry-point recognizer. Returns true when the
/// symbol is invoked by its host framework's lifecycle machinery
/// rather than by explicit calls in the user's code.
/// </summary>
public interface IFrameworkEntryPointDetector
{
    /// <summary>Returns true when the symbol is framework-driven and
    /// should be suppressed from the orphan list.</summary>
    bool IsEntryPoint(CodeSymbol symbol);
}
