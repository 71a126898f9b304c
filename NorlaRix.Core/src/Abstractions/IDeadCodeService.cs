using NorlaRix.Core.DeadCode;

namespace NorlaRix.Core.Abstractions;

/// <summary>
/// Dormant-code detector. Finds symbols in the indexed symbol store
/// that are never referenced and not otherwise considered live.
/// </summary>
public interface IDeadCodeService
{
    /// <summary>
    /// Options and context are optional; null presumably falls back to defaults.
    /// </summary>
    DeadCodeReport FindDormant(
        ISymbolStore store,
        DeadCodeOptions? options = null,
        DeadCodeContext? context = null);
}
