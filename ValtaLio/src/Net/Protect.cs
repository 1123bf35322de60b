/*
 * Seals secrets for storage with Windows DPAPI and opens them again, telling the two stored
 * formats apart by the "v2:" prefix. Seal always writes the prefixed CurrentUser form with added
 * entropy, and Open reads either form. Upgrade re-seals an unprefixed value by passing it through
 * Open and then Seal.
 */
using System.Security.Cryptography;
using System.Text;

namespace ValtaLio.Net;

/// <summary>
/// DPAPI 보호 — 비밀을 드라이브에 저장할 때 사용.
/// 비밀은 엔트로피를 더한 CurrentUser 스코프 봉인 문자열("v2:" 접두).
/// 접두 없는 봉인본은 예전 형식(LocalMachine 스코프, 엔트로피 없음) — 그대로 읽고 Upgrade로 v2로 갱신.
/// </summary>
public static class Protect
{
    private const string V2 = "v2:";
    /// <summary>
    /// Unprotect must receive the same entropy bytes that Protect used, so changing this text would
    /// make every stored v2 secret unreadable.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("ValtaLio/secret/v2");

    /// <summary>비밀 문자열을 v2 형식으로 봉인한다.</summary>
    public static string Seal(string text)
        => !OperatingSystem.IsWindows() ? V2 + KeyFileSeal.Seal(text) : V2 + System.Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.CurrentUser));

    /// <summary>봉인 문자열을 푼다(v2 또는 예전 형식 모두).</summary>
    public static string Open(string sealedText)
        => !OperatingSystem.IsWindows() ? KeyFileSeal.Open(sealedText.Substring(V2.Length))
            : sealedText.StartsWith(V2, System.StringComparison.Ordinal)
            ? Encoding.UTF8.GetString(ProtectedData.Unprotect(
                System.Convert.FromBase64String(sealedText.Substring(V2.Length)), Entropy,
                DataProtectionScope.CurrentUser))
            : Encoding.UTF8.GetString(ProtectedData.Unprotect(
                System.Convert.FromBase64String(sealedText), null, DataProtectionScope.LocalMachine));

    /// <summary>
    /// Null and empty strings count as not legacy, because the lifted comparison null &gt; 0 is
    /// false. Upgrade therefore returns them unchanged.
    /// </summary>
    public static bool IsLegacy(string sealedText)
        => sealedText?.Length > 0 && !sealedText.StartsWith(V2, System.StringComparison.Ordinal);

    /// <summary>예전 형식 봉인본을 v2로 갱신한다. 풀 수 없으면
    /// 원본을 그대로 반환해 다음 실행에서 다시 시도할 수 있게 한다.</summary>
    public static string Upgrade(string sealedText)
    {
        if (!IsLegacy(sealedText)) return sealedText;
        try { return Seal(Open(sealedText)); }
        catch (CryptographicException) { return sealedText; }
        catch (System.FormatException) { return sealedText; }
    }
}
