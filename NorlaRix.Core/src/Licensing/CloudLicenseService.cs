using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Licensing;

/// <summary>
/// Resolves the desk's entitlement from the cloud account.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><b>Pro needs a restored Pro session</b>; nothing is granted before the saved session has
///         been restored.</item>
///   <item><b>A subscription keeps Pro only while the heartbeat is healthy</b>, so a revoked or lapsed
///         subscription drops to Free once the heartbeat gives up on it.</item>
///   <item><b>A lifetime licence keeps Pro</b> regardless of the heartbeat. A build outside its update
///         window is flagged through <see cref="IsBuildOutsideUpdateWindow"/> rather than locked.</item>
/// </list>
/// </remarks>
public sealed class CloudLicenseService : ILicenseService, IDisposable
{
    /// <summary>The entitlement and the other half of the window. Compared together so that neither can change without raising <see cref="Changed"/>.</summary>
    private readonly record struct Entitlement(bool IsPro, bool IsBuildOutsideUpdateWindow)
    {
        public static readonly Entitlement None = new(IsPro: false, IsBuildOutsideUpdateWindow: false);
        public static readonly Entitlement Pro = new(IsPro: true, IsBuildOutsideUpdateWindow: false);
    }


    private readonly IAuthService _auth;
    private readonly IHeartbeatService _heartbeat;
    private readonly Func<DateTimeOffset?> _buildDate;
    private Entitlement _state;
    private bool _disposed;

    public CloudLicenseService(IAuthService auth, IHeartbeatService heartbeat)
        : this(auth, heartbeat, () => BuildInfo.BuildDate) { }

    /// <remarks>
    /// The build's date is a parameter, not read inline, so the window can be tested without depending
    /// on the date of the build under test.
    /// </remarks>
    internal CloudLicenseService(IAuthService auth, IHeartbeatService heartbeat, Func<DateTimeOffset?> buildDate)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _heartbeat = heartbeat ?? throw new ArgumentNullException(nameof(heartbeat));
        _buildDate = buildDate ?? throw new ArgumentNullException(nameof(buildDate));

        // The initial state is computed without raising Changed. The subscriptions come after it,
        // so no event fires before the constructor returns.
        _state = Compute();

        _auth.AuthStateChanged += OnAuthChanged;
        _heartbeat.Invalidated += OnHeartbeatChanged;
        _heartbeat.Recovered += OnHeartbeatChanged;
    }

    /// <summary>
    /// True while the session is Pro and either holds a lifetime licence or the heartbeat is healthy.
    /// </summary>
    public bool IsPro => _state.IsPro;

    /// <summary>
    /// True when Pro is being honoured on the strength of a perpetual licence whose build window has
    /// closed. The desk stays fully functional — a paid licence is never taken away.
    /// </summary>
    public bool IsBuildOutsideUpdateWindow => _state.IsBuildOutsideUpdateWindow;

    public event EventHandler? Changed;

    private Entitlement Compute()
    {
        // Nothing is granted before the saved session has been restored.
        if (!_auth.IsRestored) return Entitlement.None;
        if (_auth.Tier != Tier.Pro) return Entitlement.None;

        // A lifetime licence stands on its own; a build it no longer covers is only flagged.
        var perpetual = _auth.PerpetualLicense;
        if (perpetual is not null)
            return new Entitlement(IsPro: true, IsBuildOutsideUpdateWindow: !perpetual.CoversBuild(_buildDate.Invoke()));

        // Only subscriptions reach this point, so their Pro depends on heartbeat health alone.
        if (!_heartbeat.IsHealthy) return Entitlement.None;
        return Entitlement.Pro;
    }

    private void OnAuthChanged(object? sender, EventArgs e) => Reevaluate();

    /// <remarks>
    /// The heartbeat service applies its grace window itself, so its health is taken here as it stands.
    /// </remarks>
    private void OnHeartbeatChanged(object? sender, EventArgs e) => Reevaluate();

    private void Reevaluate()
    {
        var next = Compute();
        // Record struct equality compares both fields. Changed therefore fires only on a real
        // change, and also when only the window flag flips.
        if (next == _state) return;
        _state = next;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        // A second Dispose is a no-op.
        if (_disposed) return;
        _disposed = true;
        _auth.AuthStateChanged -= OnAuthChanged;
        _heartbeat.Invalidated -= OnHeartbeatChanged;
        _heartbeat.Recovered -= OnHeartbeatChanged;
    }
}
