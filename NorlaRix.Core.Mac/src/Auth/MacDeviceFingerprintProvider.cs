using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using NorlaRix.Core.Abstractions;

namespace NorlaRix.Core.Mac.Auth;

/// <summary>
/// A stable, device-bound identifier: the hardware's IOPlatformUUID (read through
/// <c>ioreg</c>), the architecture, processor count and user name. Only the lowercase hex
/// SHA-256 hash of the combined values is returned.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacDeviceFingerprintProvider : IDeviceFingerprintProvider
{
    private string? _cached;

    public string GetFingerprint() => _cached ??= Compute();

    private static string Compute()
    {
        var parts = new List<string>(4);
        if (TryReadPlatformUuid() is { Length: > 0 } uuid) parts.Add("uuid:" + uuid);
        parts.Add("arch:" + System.Runtime.InteropServices.RuntimeInformation.OSArchitecture);
        parts.Add("cpu:" + System.Environment.ProcessorCount);
        parts.Add("user:" + System.Environment.UserName);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('|', parts)))).ToLowerInvariant();
    }

    private static string? TryReadPlatformUuid()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("ioreg", "-rd1 -c IOPlatformExpertDevice") { RedirectStandardOutput = true })!;
            var text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            var m = Regex.Match(text, "\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"");
            return m.Success ? m.Groups[1].Value : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
