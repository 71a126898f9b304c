/*
 * Reports whether the machine has a usable network and raises AvailabilityChanged whenever the
 * system signals an availability or address change, so listeners re-read IsAvailable.
 */
using System.Net.NetworkInformation;
using NorlaRix.Core.Abstractions;

namespace NorlaRix.Core.Licensing;

internal sealed class SystemNetworkAvailability : INetworkAvailability, IDisposable
{
    private bool _disposed;

    public SystemNetworkAvailability()
    {
        // These static events keep this instance referenced until Dispose removes the handlers.
        NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnAddressChanged;
    }

    public bool IsAvailable
    {
        get
        {
            try
            {
                return NetworkInterface.GetIsNetworkAvailable();
            }
            catch
            {
                // If the check throws, the network is reported as available.
                return true;
            }
        }
    }

    public event EventHandler? AvailabilityChanged;

    private void OnAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        => AvailabilityChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// An address change carries no availability state, so it is forwarded as the same
    /// argument-free event.
    /// </summary>
    private void OnAddressChanged(object? sender, EventArgs e)
        => AvailabilityChanged?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
        NetworkChange.NetworkAddressChanged -= OnAddressChanged;
    }
}
