/*
 * Reports network availability and raises an event when it changes.
 */
namespace NorlaRix.Core.Abstractions;

public interface INetworkAvailability
{
    bool IsAvailable { get; }
    event EventHandler? AvailabilityChanged;
}
