// Stand-in for the NetSparkleUpdater library, which no package source here serves. Only the members
// the desktop's NetSparkleUpdateService calls: read a Sparkle-style appcast (RSS items with an
// <enclosure> carrying sparkle:version and sparkle:edSignature), offer the items newer than the running
// program, download one, refuse it unless its Ed25519 signature checks (through BouncyCastle), and start
// the downloaded installer. It has no user interface of its own.
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NetSparkleUpdater
{
    /// <summary>One release in the feed.</summary>
    public sealed class AppCastItem
    {
        public string? Version { get; init; }
        public string? Description { get; init; }
        public long UpdateSize { get; init; }
        public DateTime PublicationDate { get; init; }
        internal string? DownloadLink { get; init; }
        internal string? DownloadSignature { get; init; }
    }

    /// <summary>What a check found.</summary>
    public sealed class UpdateInfo
    {
        public UpdateInfo(UpdateStatus status, List<AppCastItem>? updates = null)
        {
            Status = status;
            Updates = updates;
        }

        public UpdateStatus Status { get; }
        public List<AppCastItem>? Updates { get; }
    }

    public sealed class SparkleUpdater
    {
        private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
        private readonly string _appcastUrl;
        private readonly ISignatureVerifier _verifier;

        public SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier)
        {
            _appcastUrl = appcastUrl;
            _verifier = signatureVerifier;
        }

        /// <summary>No built-in windows here: null is the only value the stand-in knows.</summary>
        public IUIFactory? UIFactory { get; set; }

        public bool RelaunchAfterUpdate { get; set; }

        public event Action<AppCastItem, string>? DownloadFinished;
        public event Action<AppCastItem, string, Exception>? DownloadHadError;
        public event Action? CloseApplication;

        /// <summary>Reads the feed and returns the items newer than the running program, newest first.</summary>
        public async Task<UpdateInfo> CheckForUpdatesQuietly()
        {
            XDocument feed;
            try { feed = XDocument.Parse(await Http.GetStringAsync(_appcastUrl).ConfigureAwait(false)); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Xml.XmlException)
            {
                return new UpdateInfo(UpdateStatus.CouldNotDetermine);
            }

            var running = Parse(Assembly.GetEntryAssembly()?.GetName().Version?.ToString());
            var newer = feed.Descendants("item")
                .Select(Item)
                .Where(i => i is not null && Parse(i.Version) is { } v && (running is null || v > running))
                .OrderByDescending(i => Parse(i!.Version))
                .Cast<AppCastItem>()
                .ToList();
            return newer.Count == 0 ? new UpdateInfo(UpdateStatus.UpdateNotAvailable) : new UpdateInfo(UpdateStatus.UpdateAvailable, newer);
        }

        /// <summary>Downloads the item; raises DownloadFinished only when its signature checks, DownloadHadError otherwise.</summary>
        public async Task InitAndBeginDownload(AppCastItem item)
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(item.DownloadLink!).LocalPath));
            try
            {
                var data = await Http.GetByteArrayAsync(item.DownloadLink).ConfigureAwait(false);
                if (!_verifier.VerifySignature(item.DownloadSignature ?? string.Empty, data))
                    throw new InvalidDataException("The download's signature does not match the update key.");
                await File.WriteAllBytesAsync(path, data).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException or IOException)
            {
                DownloadHadError?.Invoke(item, path, ex);
                return;
            }
            DownloadFinished?.Invoke(item, path);
        }

        /// <summary>Starts the downloaded installer, then asks the program to close.</summary>
        public Task InstallUpdate(AppCastItem item, string downloadPath)
        {
            Process.Start(new ProcessStartInfo(downloadPath) { UseShellExecute = true })?.Dispose();
            CloseApplication?.Invoke();
            return Task.CompletedTask;
        }

        private static AppCastItem? Item(XElement item)
        {
            var enclosure = item.Element("enclosure");
            if (enclosure is null) return null;
            return new AppCastItem
            {
                Version = (string?)enclosure.Attribute(Sparkle + "version"),
                Description = (string?)item.Element("description"),
                UpdateSize = long.TryParse((string?)enclosure.Attribute("length"), out var size) ? size : 0,
                PublicationDate = DateTime.TryParse((string?)item.Element("pubDate"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal, out var date) ? date : default,
                DownloadLink = (string?)enclosure.Attribute("url"),
                DownloadSignature = (string?)enclosure.Attribute(Sparkle + "edSignature"),
            };
        }

        private static Version? Parse(string? text) => Version.TryParse(text?.Split('-', '+')[0], out var v) ? v : null;
    }
}

namespace NetSparkleUpdater.Enums
{
    public enum UpdateStatus
    {
        UpdateAvailable,
        UpdateNotAvailable,
        CouldNotDetermine,
    }

    public enum SecurityMode
    {
        /// <summary>Nothing is checked.</summary>
        Unsafe = 0,
        /// <summary>Every download must carry a valid signature; the feed itself is read unsigned.</summary>
        OnlyVerifySoftwareDownloads = 4,
    }
}

namespace NetSparkleUpdater.Interfaces
{
    /// <summary>Checks a download against its signature.</summary>
    public interface ISignatureVerifier
    {
        bool VerifySignature(string signature, byte[] data);
    }

    /// <summary>A user interface for the updater; the stand-in has none.</summary>
    public interface IUIFactory
    {
    }
}

namespace NetSparkleUpdater.SignatureVerifiers
{
    using NetSparkleUpdater.Enums;
    using NetSparkleUpdater.Interfaces;

    /// <summary>Ed25519 over the downloaded bytes, against a base64 public key (or the key file's text when none is given).</summary>
    public sealed class Ed25519Checker : ISignatureVerifier
    {
        private readonly SecurityMode _mode;
        private readonly Ed25519PublicKeyParameters? _key;

        public Ed25519Checker(SecurityMode mode, string? publicKey = null, string? publicKeyFile = null)
        {
            _mode = mode;
            var text = !string.IsNullOrWhiteSpace(publicKey) ? publicKey
                : publicKeyFile is not null && File.Exists(publicKeyFile) ? File.ReadAllText(publicKeyFile) : null;
            try { _key = text is null ? null : new Ed25519PublicKeyParameters(Convert.FromBase64String(text.Trim())); }
            catch (Exception ex) when (ex is FormatException or ArgumentException) { _key = null; }
        }

        public bool VerifySignature(string signature, byte[] data)
        {
            if (_mode == SecurityMode.Unsafe) return true;
            if (_key is null || string.IsNullOrWhiteSpace(signature)) return false;
            try
            {
                var verifier = new Ed25519Signer();
                verifier.Init(false, _key);
                verifier.BlockUpdate(data, 0, data.Length);
                return verifier.VerifySignature(Convert.FromBase64String(signature.Trim()));
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
