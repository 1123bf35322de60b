/*
 * Builds license keys by signing a LicenseInfo with a private PEM key and joining the prefix,
 * payload and signature with dots. TryParse reverses this: it strips whitespace, splits on dots
 * and passes the parts to Signing.Verify with an embedded public key to get the LicenseInfo back.
 * Expiry is left to IsExpired.
 */
using System.Text.Json.Serialization;

namespace Syvenia.Core;

/// <summary>
/// 라이선스 정보.
/// </summary>
public sealed record LicenseInfo(
    [property: JsonPropertyName("licenseId")] string LicenseId,
    [property: JsonPropertyName("company")] string Company,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("seats")] int Seats,
    [property: JsonPropertyName("issuedAt")] DateTimeOffset IssuedAt,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// The check is strictly after, so a key whose ExpiresAt equals now still counts as valid.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) => now > ExpiresAt;
}

/// <summary>
/// 인증키(LDK1) 생성·파싱.
/// 형태: LDK1.&lt;payload JSON의 base64url&gt;.&lt;서명의 base64url&gt;
/// </summary>
public static class LicenseKey
{
    public const string Prefix = "LDK1";

    public static string Create(LicenseInfo info, string privateKeyPem)
    {
        var env = Signing.Sign(info, privateKeyPem);
        return $"{Prefix}.{env.Payload}.{env.Signature}";
    }

    /// <summary>
    /// 토큰을 파싱하고 서명을 검증한다. 만료 여부는 호출자가 판단한다(IsExpired).
    /// </summary>
    public static bool TryParse(string key, out LicenseInfo? info, out string? error)
    {
        info = null;
        error = null;
        // Removes all whitespace, such as line breaks in pasted keys; a null key becomes empty and
        // fails the part check.
        var trimmed = string.Concat((key ?? "").Where(c => !char.IsWhiteSpace(c)));
        var parts = trimmed.Split('.');
        // Example: "LDK1.a.b" splits into three parts and passes, while an extra dot or another
        // prefix fails.
        if (parts.Length != 3 || parts[0] != Prefix)
        {
            error = "인증키 형식이 올바르지 않습니다.";
            return false;
        }
        // Only format, JSON and cryptographic exceptions become false; any other exception
        // propagates.
        try
        {
            info = Signing.Verify<LicenseInfo>(new SignedEnvelope(parts[1], parts[2]),
                "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEXerVRIU9uWvGrjVB+sIMxwqoE/oi\nuXGw+oirXaEDwoFX7BoinUOj10WhMvGCDCtWDhDWqFCN8RHSu60mX71H3w==\n-----END PUBLIC KEY-----");
            return true;
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException
            or System.Security.Cryptography.CryptographicException)
        {
            error = "인증키가 유효하지 않습니다.";
            return false;
        }
    }
}
