using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;
using Microsoft.Extensions.Logging;

namespace NorlaRix.Core.Licensing;

/// <summary>
/// Keeps Pro honest after it has been granted. The first validation happens at sign-in; this is what
/// goes back to the server afterwards so that a revoked licence stops granting Pro instead of doing so
/// forever.
/// </summary>
///
/// <remarks>
/// <para>
/// <b>Grace window.</b> A failed beat is <b>not</b> proof of revocation. Pro falls over only after
/// <see cref="HeartbeatPolicy.GraceWindow"/> has passed without a successful check, and the credentials
/// are kept throughout, so reconnecting restores Pro without signing in again. A server refusal that is
/// definite (<see cref="HeartbeatOutcome.Rejected"/>) is honoured immediately.
/// </para>
///
/// <para>
/// <b>Lifetime licences are exempt</b> from the grace window: a computer that is offline for a long
/// time must not lose a perpetual licence that was paid for. A definite server refusal still drops the
/// perpetual licence immediately.
/// </para>
/// </remarks>
internal sealed class CloudHeartbeatService : IHeartbeatService, IDisposable
{
    private readonly IAuthService _auth;
    private readonly IAuthApiClient _api;
    private readonly IDeviceFingerprintProvider _fingerprint;
    private readonly INetworkAvailability _network;
    private readonly ILogger<CloudHeartbeatService> _logger;
    private readonly object _gate = new();
    private readonly Random _random = new();

    private CancellationTokenSource? _cts;
    private Task? _loop;
    private bool _isRunning;
    private bool _isHealthy = true;
    private bool _disposed;

    public CloudHeartbeatService(
        IAuthService auth,
        IAuthApiClient api,
        IDeviceFingerprintProvider fingerprint,
        INetworkAvailability network,
        ILogger<CloudHeartbeatService> logger)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _fingerprint = fingerprint ?? throw new ArgumentNullException(nameof(fingerprint));
        _network = network ?? throw new ArgumentNullException(nameof(network));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Signing in / out starts and stops the loop. Reacting here rather than from inside the loop
        // means an explicit sign-out never has to wait out a cycle to take effect.
        _auth.AuthStateChanged += OnAuthStateChanged;

        // Coming back online checks promptly instead of waiting for the next scheduled beat.
        _network.AvailabilityChanged += OnNetworkChanged;
    }

    private void OnNetworkChanged(object? sender, EventArgs e)
    {
        CancellationToken token;
        lock (_gate)
        {
            // The token is taken under the lock so that a later StopAsync also cancels this
            // off-schedule beat. Events that arrive while stopped are ignored.
            if (!_isRunning || _cts is null) return;
            token = _cts.Token;
        }
        // Only a change to available triggers a beat. Losing the network does nothing here,
        // because the next scheduled beat skips itself.
        if (!_network.IsAvailable) return;

        _ = Task.Run(async () =>
        {
            try { await TickAsync(token).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Heartbeat on network-restored failed");
            }
        }, token);
    }

    public bool IsHealthy { get { lock (_gate) return _isHealthy; } }
    public bool IsRunning { get { lock (_gate) return _isRunning; } }

    public event EventHandler? Invalidated;
    public event EventHandler? Recovered;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (_isRunning) return Task.CompletedTask;  // idempotent — subscriptions re-fire
            _isRunning = true;
            _isHealthy = true;   // a fresh authenticated session has no cause to be degraded
            _cts = new CancellationTokenSource();
        }

        // This returns before the first beat, which waits InitialDelay.
        _loop = Task.Run(() => RunLoopAsync(_cts.Token));
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        CancellationTokenSource? cts;
        Task? loop;

        lock (_gate)
        {
            // A second StopAsync does nothing. The fields are cleared under the lock so that a
            // following StartAsync creates a fresh token source.
            if (!_isRunning) return;
            _isRunning = false;
            cts = _cts;
            loop = _loop;
            _cts = null;
            _loop = null;
        }

        try { cts?.Cancel(); } catch { }
        if (loop is not null)
        {
            try { await loop.ConfigureAwait(false); }
            catch { }
        }
        // The source is disposed only after the loop has finished, so the loop never sees a
        // disposed source.
        cts?.Dispose();
    }

    private void OnAuthStateChanged(object? sender, EventArgs e)
    {
        // Only an authenticated Pro session is checked. Any other auth change, such as sign-out or
        // a non-Pro tier, stops the loop. Neither task is awaited.
        if (_auth.IsAuthenticated && _auth.Tier == Tier.Pro) _ = StartAsync();
        else _ = StopAsync();
    }

    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Do not pile the heartbeat onto sign-in / start-up.
            try { await Task.Delay(HeartbeatPolicy.InitialDelay, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            // The interval is recomputed every cycle from the time since the last validation and
            // the perpetual flag, so a fresh stamp reschedules the next beat.
            while (!cancellationToken.IsCancellationRequested)
            {
                await TickAsync(cancellationToken).ConfigureAwait(false);

                var nextIn = HeartbeatPolicy.Jitter(
                    HeartbeatPolicy.IntervalFor(SinceLastValidation(), IsPerpetual),
                    _random);
                try { await Task.Delay(nextIn, cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
        catch (Exception ex)
        {
            // The heartbeat must never take the app down with it.
            _logger.LogWarning(ex, "Heartbeat loop crashed");
        }
    }

    /// <summary>One beat plus the refresh-and-retry one failed</summary>
    ///
    /// <remarks>
    /// A failure that is not a definite refusal is almost always just an expired access token rather
    /// than revocation, so refresh once and retry before calling anything lost. Internal so a test can
    /// run one deterministic beat instead of fighting the timer.
    /// </remarks>
    internal async Task TickAsync(CancellationToken cancellationToken)
    {
        // Signed out between beats: nothing to check, and that is not a failure either.
        if (!_auth.IsAuthenticated)
        {
            // Being signed out counts as a success, so a flagged-down state recovers and Recovered
            // fires.
            RegisterSuccess();
            return;
        }

        // A beat the OS already knows is going to fail is skipped rather than burned on a doomed timeout.
        if (!_network.IsAvailable)
        {
            _logger.LogDebug("Skipping the licence check — the OS reports no network.");
            // This counts as neither a success nor a miss, so health and the grace clock are left
            // untouched.
            return;
        }

        var fingerprint = _fingerprint.GetFingerprint();
        var token = _auth.CurrentAccessToken;
        // A missing token is a miss that goes through the grace decision. It never counts as a
        // refusal.
        if (string.IsNullOrEmpty(token)) { RegisterMiss(); return; }

        var result = await _api.HeartbeatAsync(token, fingerprint, cancellationToken).ConfigureAwait(false);

        if (result.Outcome == HeartbeatOutcome.Success)
        {
            // Validation is stamped before health is restored, so the next interval is measured
            // from this success.
            await MarkValidatedAsync(cancellationToken).ConfigureAwait(false);
            RegisterSuccess();
            return;
        }

        // The server has spoken. Say so now.
        if (result.Outcome == HeartbeatOutcome.Rejected)
        {
            InvalidateNow(result.Reason);
            return;
        }

        // Transient. Most likely the token has just expired.
        bool refreshed;
        // A refresh that throws is treated as a failed refresh, which leads to a miss and never to
        // Rejected.
        try { refreshed = await _auth.RefreshAccessTokenAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Refresh attempt during heartbeat threw");
            refreshed = false;
        }

        if (!refreshed)
        {
            // Could not get a usable token — so no retry can be made. The grace decision still runs.
            RegisterMiss();
            return;
        }

        // The token is read again after the refresh. The retry happens at most once per tick.
        token = _auth.CurrentAccessToken;
        if (string.IsNullOrEmpty(token)) { RegisterMiss(); return; }

        result = await _api.HeartbeatAsync(token, fingerprint, cancellationToken).ConfigureAwait(false);
        if (result.Outcome == HeartbeatOutcome.Success)
        {
            await MarkValidatedAsync(cancellationToken).ConfigureAwait(false);
            RegisterSuccess();
        }
        else if (result.Outcome == HeartbeatOutcome.Rejected)
        {
            InvalidateNow(result.Reason);
        }
        else RegisterMiss();
    }

    private bool IsPerpetual => _auth.PerpetualLicense is not null;

    /// <summary>
    /// With no validation stamp yet, this is zero. The interval is then chosen as if the licence
    /// had just been validated. The grace decision reads the nullable stamp itself and does not use
    /// this zero.
    /// </summary>
    private TimeSpan SinceLastValidation() =>
        _auth.LastValidatedAt is { } at ? HeartbeatPolicy.Elapsed(at, DateTimeOffset.UtcNow) : TimeSpan.Zero;

    /// <summary>
    /// Stamps the validation clock. The next beat is scheduled against it, so leaving the previous
    /// cycle's timestamp in place would have the app beating again immediately — and again.
    /// </summary>
    private async Task MarkValidatedAsync(CancellationToken cancellationToken)
    {
        // The exception is swallowed and the beat still counts as a success.
        try { await _auth.MarkValidatedAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception ex)
        {
            // A clock that cannot be persisted must not be allowed to end Pro on a working licence.
            _logger.LogDebug(ex, "Could not stamp the licence validation clock");
        }
    }

    private void RegisterSuccess()
    {
        bool wasDown;
        lock (_gate) { wasDown = !_isHealthy; _isHealthy = true; }
        // Recovered fires only on the unhealthy-to-healthy transition and is raised outside the
        // lock, so handlers never run while _gate is held.
        if (wasDown) Recovered?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A definite server refusal — act now, do not wait out the grace window.</summary>
    private void InvalidateNow(string? reason)
    {
        // The perpetual licence is dropped before health is flagged. CloudLicenseService,
        // reevaluating on Invalidated, then finds no perpetual licence and falls back to heartbeat
        // health, which is now false. The drop happens even if health was already down.
        _auth.DropPerpetualLicense();

        bool wasRunning;
        // Invalidated fires only on the healthy-to-unhealthy transition, so repeated refusals log
        // and raise nothing more.
        lock (_gate) { wasRunning = _isHealthy; _isHealthy = false; }

        if (wasRunning)
        {
            _logger.LogInformation(
                "Heartbeat refused by the server ({Reason}) — dropping the local Pro session immediately.",
                reason ?? "no reason given");
            Invalidated?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// A transient failure. Nothing is revoked yet: fall over only once
    /// <see cref="HeartbeatPolicy.GraceWindow"/> has passed without a single successful check.
    /// </summary>
    private void RegisterMiss()
    {
        // This is read before the perpetual check only so the log lines can report it.
        var sinceValid = SinceLastValidation();

        // A lifetime licence is not bound by the grace window. A perpetual licence whose build is no
        // longer covered is reported through CloudLicenseService.IsBuildOutsideUpdateWindow instead.
        if (IsPerpetual)
        {
            _logger.LogDebug(
                "Licence check could not reach the server; lifetime licence, so nothing changes.");
            return;
        }

        // Grace is judged from the stored validation stamp, so it carries across restarts as long
        // as the stamp does.
        if (!HeartbeatPolicy.IsGraceExpired(_auth.LastValidatedAt, DateTimeOffset.UtcNow))
        {
            _logger.LogDebug(
                "Licence check could not reach the server; {Used:F1} of {Grace} grace days used.",
                sinceValid.TotalDays, HeartbeatPolicy.GraceWindow.TotalDays);
            return;
        }

        bool wasRunning;
        lock (_gate) { wasRunning = _isHealthy; _isHealthy = false; }

        if (wasRunning)
        {
            _logger.LogInformation(
                "No successful licence check in {Used:F1} days — dropping to Free until the server can " +
                "be reached. Credentials are kept, so reconnecting restores Pro without signing in again.",
                sinceValid.TotalDays);
            Invalidated?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Unsubscribing comes first so a late auth or network event cannot restart the loop.
        // StopAsync is not awaited.
        _auth.AuthStateChanged -= OnAuthStateChanged;
        _network.AvailabilityChanged -= OnNetworkChanged;
        _ = StopAsync();
    }
}
