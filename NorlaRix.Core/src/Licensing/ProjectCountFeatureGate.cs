/*
 * Turns the license's pro flag into limits: pro means no cap (null), otherwise the cap is one
 * project. The app limit mirrors the project limit, and license changes are forwarded as Changed.
 */
using NorlaRix.Core.Abstractions;

namespace NorlaRix.Core.Licensing;

public sealed class ProjectCountFeatureGate : IFeatureGate, IDisposable
{
    private const int FreeProjectLimit = 1;

    private readonly ILicenseService _license;
    private bool _disposed;

    public ProjectCountFeatureGate(ILicenseService license)
    {
        _license = license ?? throw new ArgumentNullException(nameof(license));
        _license.Changed += OnLicenseChanged;
    }

    public bool IsPro => _license.IsPro;
    public int? MaxProjects => _license.IsPro ? null : FreeProjectLimit;
    public int? MaxApps => MaxProjects;

    public bool CanAddProject(int currentCount)
        => MaxProjects is not { } cap || currentCount < cap;

    public event EventHandler? Changed;

    private void OnLicenseChanged(object? sender, EventArgs e)
        => Changed?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _license.Changed -= OnLicenseChanged;
    }
}
