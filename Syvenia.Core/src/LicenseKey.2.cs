/*
 * Builds and checks signed license keys of the form prefix.payload.signature. Create signs a
 * LicenseInfo with a private key. TryParse removes whitespace, splits on dots and verifies against
 * the embedded public key, reporting failure through an error message instead of throwing.
 */
namespace Syvenia.Core;

public sealed record LicenseInfo(
    string LicenseId,
    string Company,
    string Plan,
    int Seats,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// The comparison is strictly after, so a key is still valid at the exact ExpiresAt instant.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) => now > ExpiresAt;
}

/// <summary>인증키: LDK1.(payload).(sig)</summary>
public static class LicenseKey
{
    public const string Prefix = "LDK1";
    private const string PublicKey =
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEXerVRIU9uWvGrjVB+sIMxwqoE/oi\nuXGw+oirXaEDwoFX7BoinUOj10WhMvGCDCtWDhDWqFCN8RHSu60mX71H3w==\n-----END PUBLIC KEY-----";

    public static string Create(LicenseInfo info, string privateKeyPem)
    {
        var env = Signing.Sign(info, privateKeyPem);
        return $"{Prefix}.{env.Payload}.{env.Signature}";
    }

    public static bool TryParse(string key, out LicenseInfo? info, out string? error)
    {
        info = null;
        error = null;
        // Removing whitespace lets a key pasted with line breaks still parse; null input becomes
        // empty and fails the shape check below.
        var stripped = new string((key ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        var parts = stripped.Split('.');
        if (parts.Length != 3 || parts[0] != Prefix)
        {
            error = "인증키 형식이 올바르지 않습니다.";
            return false;
        }
        try
        {
            // This checks only the signature and payload, not expiry.
            info = Signing.Verify<LicenseInfo>(new SignedEnvelope(parts[1], parts[2]), PublicKey);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException)
        {
            error = "인증키가 유효하지 않습니다.";
            return false;
        }
    }
}
