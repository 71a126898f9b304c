using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using NorlaRix.Core.Abstractions;
using Microsoft.Win32;

namespace NorlaRix.Core.Windows.Auth;

/// <summary>
/// Builds a stable, device-bound identifier from a handful of registry/environment
/// values (MachineGuid, processor architecture and count, user and domain name).
/// Only the lowercase hex SHA-256 hash of the combined values is returned.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDeviceFingerprintProvider : IDeviceFingerprintProvider
{
    private string? _cached;

    /// <summary>
    /// The value is computed once per instance and cached for every later call.
    /// </summary>
    public string GetFingerprint() => _cached ??= Compute();

    private static string Compute()
    {
        var parts = new List<string>(5);

        var machineGuid = TryReadMachineGuid();
        // Without a readable MachineGuid the "mg:" part is dropped, and the hash then rests only
        // on architecture, CPU count, user and domain.
        if (!string.IsNullOrEmpty(machineGuid))
        {
            parts.Add("mg:" + machineGuid);
        }

        // Changing any prefix, the part order, the separator or the encoding changes every
        // fingerprint already issued. A change in CPU count or user name changes it too.
        parts.Add("arch:" + (System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "?"));
        parts.Add("cpu:" + System.Environment.ProcessorCount);
        parts.Add("user:" + System.Environment.UserName);
        parts.Add("domain:" + System.Environment.UserDomainName);

        if (parts.Count == 0)
        {
            // Improbable, but guarantee a stable non-empty string for hashing.
            parts.Add("fallback:" + System.Environment.MachineName + ":" + System.Environment.UserName);
        }

        // For example, "arch:X|cpu:8|user:u|domain:d" when MachineGuid is absent.
        var joined = string.Join('|', parts);
        var bytes = Encoding.UTF8.GetBytes(joined);
        var hash = SHA256.HashData(bytes);
        // SHA-256 yields 32 bytes, which become 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Any failure, including a denied registry read, returns null instead of throwing.
    /// </summary>
    private static string? TryReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
