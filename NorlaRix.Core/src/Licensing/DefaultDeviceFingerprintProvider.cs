/*
 * Builds a device fingerprint by joining the machine, user, domain, processor-count, OS and
 * architecture values with '|', hashing the result with SHA-256, and caching it per instance.
 */
using System.Security.Cryptography;
using System.Text;
using NorlaRix.Core.Abstractions;

namespace NorlaRix.Core.Licensing;

/// <summary>Cross-platform stable fingerprint using OS-level identifiers.</summary>
internal sealed class DefaultDeviceFingerprintProvider : IDeviceFingerprintProvider
{
    private string? _cached;

    public string GetFingerprint() => _cached ??= Compute();

    private static string Compute()
    {
        string[] parts =
        {
            "machine:" + Environment.MachineName,
            "user:" + Environment.UserName,
            "domain:" + Environment.UserDomainName,
            $"cpu:{Environment.ProcessorCount}",
            $"os:{Environment.OSVersion.Platform}:{Environment.OSVersion.Version}",
            "arch:" + (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "?"),
        };
        // Each part carries its own label prefix, so a value is tied to its field in the joined
        // text.
        var raw = string.Join('|', parts);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // The 32 hash bytes become a 64-character lowercase hex string.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
