/*
 * Exposes Pro status and update-window state, plus a Changed event.
 */
namespace NorlaRix.Core.Abstractions;

public interface ILicenseService
{
    bool IsPro { get; }
    bool IsBuildOutsideUpdateWindow { get; }
    event EventHandler? Changed;
}
