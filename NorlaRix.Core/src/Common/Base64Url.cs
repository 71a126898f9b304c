namespace NorlaRix.Core.Common;

/// <summary>Unpadded base-64 URL transport for apply-fix payloads.</summary>
public static class Base64Url {
    public static string Encode(ReadOnlySpan<byte> data) {
        // Standard padding is dropped and the two URL-unsafe characters are swapped, e.g. "a+/="
        // becomes "a-_".
        return Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>Decode, returning null when the text is not valid unpadded base-64 URL.</summary>
    public static byte[]? Decode(string? value) {
        if (string.IsNullOrEmpty(value)) {
            return null;
        }

        string standard = value.Replace('-', '+').Replace('_', '/');
        // Unpadded input leaves a remainder of 0, 2 or 3; a remainder of 1 can never come from
        // encoding, so it is rejected.
        switch (standard.Length % 4) {
            case 2:
                standard += "==";
                break;
            case 3:
                standard += "=";
                break;
            case 1:
                return null;
        }

        try {
            // Invalid characters still surface here as FormatException and become null.
            return Convert.FromBase64String(standard);
        } catch (FormatException) {
            return null;
        }
    }
}
