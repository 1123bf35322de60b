/*
 * Signs a Policy with the company CA private key and verifies it with the public key taken from
 * the CA certificate, using the Signing helpers for both.
 */
using System.Security.Cryptography;
using Syvenia.Core;

namespace ValtaLio.Net;

/// <summary>
/// 회사 정책 서명/검증 — 정책은 회사 CA 비밀키로 서명하고, 회사 CA 인증서의 공개키로 검증한다.
/// </summary>
public static class PolicySigning
{
    /// <summary>정책을 회사 CA 비밀키로 서명한다.</summary>
    public static SignedEnvelope Sign(Policy policy, string caKeyPem)
        => Signing.Sign(policy, caKeyPem);

    /// <summary>정책 서명을 회사 CA 공개키로 검증한다.</summary>
    public static Policy Verify(SignedEnvelope env, string caCertPem)
    {
        using var ca = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(caCertPem.AsSpan());
        // The CA certificate's public key is exported again as a SubjectPublicKeyInfo "PUBLIC KEY"
        // PEM, the same form CreateDeviceKey produces, before it is passed to Signing.Verify.
        byte[] spki = ca.PublicKey.ExportSubjectPublicKeyInfo()
            ?? throw new CryptographicException();
        return Signing.Verify<Policy>(env, System.Security.Cryptography.PemEncoding.WriteString("PUBLIC KEY", spki));
    }
}
