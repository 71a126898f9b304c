using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorlaRix.Core.Common;

namespace NorlaRix.Core.Licensing;

/// <summary>
/// The single place that decides whether a key file unlocks the app. Deliberately small and stateless
/// - no network, no clock (beyond parsing the payload's own dates), no dependencies - so every part of
/// it can be unit tested directly, including handing it the exact token bytes the issuer produces.
///
/// The public half below is the only key anything ships with. Its private half lives offline with the
/// key issuer, and nothing in either key file changes when an edition is recompiled.
/// </summary>
public static class LicenseVerifier
{
    // P-256 (ES256), SubjectPublicKeyInfo PEM. Replace this when the key pair is regenerated.
    private const string PublicKeyPem =
        """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEUzxtEzHmXr3YUvR5+b0KY5UquO9U
        rrHtymSmak1fYOV8/7nc3Zzj9W9/mTyhriFbiP7ScKsgmTYVVlrzI2j+DQ==
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// A token must name this product, and only a "perpetual" edition counts. Keys for any other
    /// product fail even when their signature is valid.
    /// </summary>
    public const string ExpectedProduct = "code_helper";

    /// <summary>The token format this build understands; anything else fails closed rather than half-parses.</summary>
    public const int SupportedVersion = 1;

    /// <summary>
    /// Checks a compact <c>payload.signature</c> token. Returns null unless the signature verifies, the
    /// product is ours, the version is one this build knows and the device id matches <paramref name="expectedFingerprint"/>
    /// - so a copied key file does nothing on another machine, and a bad key is ignored. Expiry is NOT
    /// judged here: a key is perpetual, and <c>updates_until</c> is informational only.
    /// </summary>
    public static PerpetualLicense? Verify(string? token, string? expectedFingerprint)
    {
        // Null or blank input is rejected before the try block, so it never reaches the decoder.
        if (string.IsNullOrWhiteSpace(token)) return null;

        try
        {
            // The token splits at the first dot, so any later dots stay in the signature part and
            // fail its decode or verification. Zero means an empty payload, -1 means no dot, and a
            // trailing dot means an empty signature.
            var split = token.IndexOf('.');
            if (split <= 0 || split == token.Length - 1) return null;

            var payload = Base64Url.Decode(token[..split]);
            var signature = Base64Url.Decode(token[(split + 1)..]);
            if (payload is null || signature is null) return null;

            // The signature is checked before any JSON is read, so the parser only ever sees bytes
            // the issuer signed.
            if (!IsSignatureValid(payload, signature)) return null;

            return Parse(payload, expectedFingerprint);
        }
        catch
        {
            // Any malformed input is simply an invalid key; this must never throw.
            return null;
        }
    }

    /// <summary>
    /// A fresh key is imported on every call, which keeps the class free of shared state.
    /// </summary>
    private static bool IsSignatureValid(byte[] payload, byte[] signature)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(PublicKeyPem);

        // The issuer signs with DER ECDSA over SHA-256 - the .NET default format here is IEEE P1363, so take
        // the format explicitly rather than relying on a default.
        return key.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }

    private static PerpetualLicense? Parse(byte[] payload, string? expectedFingerprint)
    {
        using var json = JsonDocument.Parse(payload);
        var root = json.RootElement;

        // The version must be a JSON number. A non-integer such as 1.5 makes GetInt32 throw, and
        // the catch in Verify turns that into null.
        if (!root.TryGetProperty("v", out var version) || version.ValueKind != JsonValueKind.Number ||
            version.GetInt32() != SupportedVersion)
            return null;

        // If the edition is anything but "perpetual", product becomes null and the key fails the
        // next check.
        var product = Str(root, "edition") == "perpetual" ? Str(root, "product") : null;
        if (product != ExpectedProduct) return null;

        // Device id must match this machine, compared in constant time.
        var device = Str(root, "device");
        // An empty device claim is rejected even when the expected fingerprint is also empty.
        // FixedTimeEquals returns false when the lengths differ.
        if (string.IsNullOrEmpty(device) ||
            !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(device), Encoding.UTF8.GetBytes(expectedFingerprint ?? string.Empty)))
            return null;

        // issued_at is required. updates_until is optional, and an unparsable value becomes null
        // rather than rejecting the key.
        if (!DateTimeOffset.TryParse(Str(root, "issued_at"), out var issuedAt)) return null;

        DateTimeOffset? updatesUntil;
        updatesUntil = DateTimeOffset.TryParse(Str(root, "updates_until"), out var u) ? u : (DateTimeOffset?)null;

        // A missing account_id becomes an empty string, not null.
        return new PerpetualLicense(Str(root, "account_id") ?? string.Empty, ExpectedProduct, device, issuedAt, updatesUntil);
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
