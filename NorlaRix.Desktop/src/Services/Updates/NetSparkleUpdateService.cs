/*
 * Checks a signed update feed for a newer release and, on request, downloads and installs exactly
 * the release the last check chose. CheckAsync builds the updater lazily, queries the feed on a
 * pool thread, keeps only items UpdateGuard says to offer against the running build and the stored
 * high-water version, picks the highest, saves the advanced high-water mark and remembers the item
 * in _pending. DownloadAndInstallAsync depends on that state, so it returns false until a check
 * has chosen an item. The updater's close request is passed on through ShutdownRequested.
 */
using System.Runtime.InteropServices;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Licensing;
using NorlaRix.Core.Settings;
using NorlaRix.Core.Updates;
using Microsoft.Extensions.Logging;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;

namespace NorlaRix.Desktop.Services.Updates;

/// <summary>
/// NetSparkle-backed auto-update service: fetches the update feed and checks its Ed25519 signatures.
/// </summary>
internal sealed class NetSparkleUpdateService : IUpdateService
{
    /// <summary>
    /// Base64 Ed25519 public key the feed's signatures are checked against.
    /// </summary>
    private const string PublicKeyBase64 =
        "qiGcLTir5ePS5X325y4cr6eH4QTi6DcSUZn+BryhylY=";

    private readonly ISettingsStore _settings;
    private readonly ILicenseService _license;
    private readonly ILogger<NetSparkleUpdateService> _logger;

    private SparkleUpdater? _sparkle;
    private AppCastItem? _pending;

    public NetSparkleUpdateService(ISettingsStore settings, ILicenseService license, ILogger<NetSparkleUpdateService> logger)
    {
        _settings = settings;
        _license = license;
        _logger = logger;
    }

    public bool IsSupported => !string.IsNullOrWhiteSpace(PublicKeyBase64);

    public async Task<AvailableUpdate?> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (!IsSupported) { return null; }

        try
        {
            var sparkle = Updater();
            // The token only keeps Task.Run from starting the quiet check; it does not stop a
            // check already running.
            var info = await Task.Run(() => sparkle.CheckForUpdatesQuietly(), cancellationToken)
                .ConfigureAwait(false);

            // Any status other than UpdateAvailable, or a missing item list, counts as no update.
            if (info is null || info.Status != UpdateStatus.UpdateAvailable || info.Updates is null)
            {
                return null;
            }

            var settings = _settings.Load();
            // ShouldOffer filters each feed item against this version and the stored high-water
            // version; the survivors are ranked with VersionOrder so the highest version is
            // chosen.
            var current = BuildInfo.Version;

            // The feed can carry more than one item, so rank them as versions.
            var chosen = info.Updates
                .Where(u => UpdateGuard.ShouldOffer(u.Version, current, settings.HighestOfferedVersion))
                .OrderByDescending(u => u.Version, VersionOrder.Instance)
                .FirstOrDefault();

            if (chosen is null)
            {
                _logger.LogDebug(
                    "Update feed answered with {Count} item(s); none newer than {Current} (high-water {Seen}).",
                    info.Updates.Count,
                    current,
                    settings.HighestOfferedVersion ?? "none");
                return null;
            }

            // The high-water mark is advanced from the chosen version and saved only when it
            // changed, so repeated checks of the same feed do not rewrite settings.
            var seen = UpdateGuard.Advance(settings.HighestOfferedVersion, chosen.Version);
            if (seen != settings.HighestOfferedVersion)
            {
                _settings.Save(settings with { HighestOfferedVersion = seen });
            }

            // Remembered so a later DownloadAndInstallAsync installs this exact item and can
            // refuse any other version.
            _pending = chosen;

            // A default PublicationDate becomes null rather than year one; other dates are
            // converted to UTC with a zero offset.
            return new AvailableUpdate(
                chosen.Version ?? string.Empty,
                chosen.Description ?? string.Empty,
                chosen.UpdateSize,
                chosen.PublicationDate == default
                    ? null
                    : new DateTimeOffset(chosen.PublicationDate.ToUniversalTime(), TimeSpan.Zero),
                _license.IsBuildOutsideUpdateWindow);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller; every other failure is logged at debug level and
            // reported as no update.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Update check failed");
            return null;
        }
    }

    public async Task<bool> DownloadAndInstallAsync(
        AvailableUpdate update,
        CancellationToken cancellationToken = default)
    {
        // Both fields are set only by CheckAsync, so without a prior check that chose an item this
        // returns false.
        if (!IsSupported || _sparkle is null || _pending is null) { return false; }

        // The pending item is the one the last CheckAsync chose; a request for another version is refused.
        if (!string.Equals(_pending.Version, update.Version, StringComparison.Ordinal))
        {
            _logger.LogDebug(
                "Refusing to install {Asked}: the pending update is {Pending}.",
                update.Version,
                _pending.Version);
            return false;
        }

        try
        {
            // RunContinuationsAsynchronously keeps the code after the await from running inline on
            // whichever thread raises the updater's download events.
            var done = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);

            void OnFinished(AppCastItem item, string path) => done.TrySetResult(path);
            void OnError(AppCastItem item, string path, Exception ex) => done.TrySetResult(null);

            // Handlers are attached before the download starts so a quick finish is not missed; a
            // download error completes the task with null rather than an exception.
            _sparkle.DownloadFinished += OnFinished;
            _sparkle.DownloadHadError += OnError;

            try
            {
                await _sparkle.InitAndBeginDownload(_pending).ConfigureAwait(false);

                // Cancellation also completes the task with null, so a cancelled wait returns
                // false instead of throwing; the registration is made only after
                // InitAndBeginDownload has returned.
                using (cancellationToken.Register(() => done.TrySetResult(null)))
                {
                    var path = await done.Task.ConfigureAwait(false);
                    if (string.IsNullOrEmpty(path))
                    {
                        _logger.LogDebug("Update download did not complete");
                        return false;
                    }

                    // Only a non-empty downloaded path reaches the install, which is given the
                    // same pending item.
                    await _sparkle.InstallUpdate(_pending, path).ConfigureAwait(false);
                    return true;
                }
            }
            finally
            {
                // Detaching in finally stops repeated calls from piling handlers onto the shared
                // updater.
                _sparkle.DownloadFinished -= OnFinished;
                _sparkle.DownloadHadError -= OnError;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Update download/install failed");
            return false;
        }
    }

    private SparkleUpdater Updater()
    {
        // The updater is built once and reused, which also keeps the CloseApplication relay from
        // being attached more than once.
        if (_sparkle is not null) { return _sparkle; }

        _sparkle = Build();
        _sparkle.CloseApplication += () => ShutdownRequested?.Invoke();
        return _sparkle;
    }

    private SparkleUpdater Build()
    {
        // The feed address depends on the OS and architecture names; with
        // OnlyVerifySoftwareDownloads the Ed25519 checker verifies downloaded files against the
        // public key.
        return new SparkleUpdater(DallazoUrls.UpdateFeed(OperatingSystemName(), ArchitectureName()), new Ed25519Checker(
            SecurityMode.OnlyVerifySoftwareDownloads,
            PublicKeyBase64,
            "NetSparkle_Ed25519.pub"))
        {
            // Always present our own confirm dialog first — never the engine's raw UI nor a silent install.
            UIFactory = null,
            RelaunchAfterUpdate = true
        };
    }

    public event Action? ShutdownRequested;

    /// <summary>
    /// Any OS other than Windows or macOS is treated as Linux.
    /// </summary>
    private static string OperatingSystemName()
        => OperatingSystem.IsWindows() ? "windows"
         : OperatingSystem.IsMacOS() ? "macos"
         : "linux";

    /// <summary>
    /// Every architecture other than Arm64, x86 included, maps to x64.
    /// </summary>
    private static string ArchitectureName()
        => RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";

    /// <summary>
    /// Compares versions rather than their text, so "10.10.2" sorts above "10.2.2".
    /// </summary>
    private sealed class VersionOrder : IComparer<string?>
    {
        public static readonly VersionOrder Instance = new();

        public int Compare(string? x, string? y)
        {
            // The two-argument ShouldOffer decides which side ranks higher; when neither ranks
            // above the other the pair ties, and since OrderByDescending is stable, tied items
            // keep their feed order.
            if (UpdateGuard.ShouldOffer(x, y))
            {
                return 1;
            }

            return UpdateGuard.ShouldOffer(y, x) ? -1 : 0;
        }
    }
}
