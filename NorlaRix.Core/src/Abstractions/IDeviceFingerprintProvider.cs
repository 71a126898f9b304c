namespace NorlaRix.Core.Abstractions;

/// <summary>
/// Supplies the stable per-machine fingerprint used as the licence key.
/// </summary>
public interface IDeviceFingerprintProvider
{
    /// <summary>Returns the raw fingerprint.</summary>
    string GetFingerprint();
}
