/*
 * Builds and checks the company's own certificate hierarchy using P-256 ECDSA keys. CreateCa makes
 * a self-signed company CA. CreateDeviceKey makes a device key pair, and IssueDevice signs that
 * device's public key into a certificate using the CA's certificate and key PEMs. All inputs and
 * outputs are PEM strings, so each method loads and disposes its own certificate objects.
 * IsIssuedBy checks a certificate against the CA alone, and the remaining methods derive
 * identifiers or the verification key from a PEM.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ValtaLio.Net;

// PKI — 외부 CA 에 의존하지 않는 자체 완결식 체계.
//
//   회사 CA   — 회사마다 하나. EKU 없음, 용도는 KeyCertSign·CrlSign.
//               회사 식별값 = 이 인증서의 SHA-256 지문(Crockford Base32).
//   장치      — CA 서명 인증서. ServerAuth + ClientAuth 이므로 같은 인증서가
//               TLS 서버·클라이언트 양쪽에 공용된다.
public static class Pki
{
    /// <summary>회사 CA를 만든다. (인증서 PEM, 비밀키 PEM)</summary>
    public static (string CertPem, string KeyPem) CreateCa(string companyId)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        CertificateRequest req = new(
            $"CN=Syvenia Company CA, O={companyId}", key, HashAlgorithmName.SHA256);
        // Marks the certificate as a CA, as a critical extension with no path-length limit, so
        // that chain building accepts it as an issuer of device certificates.
        req.CertificateExtensions.Add(
            new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(
            new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        using X509Certificate2 cert = req.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(30));   // EKU 없음 → 전 용도 허용
        // The validity starts one day in the past, so a PC whose clock runs slightly behind still
        // treats the certificate as valid. Both key halves are exported before the using scope
        // disposes the key.
        return (cert.ExportCertificatePem(), key.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>장치 키쌍을 만든다. (공개키 PEM, 비밀키 PEM)</summary>
    public static (string PublicPem, string KeyPem) CreateDeviceKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (key.ExportSubjectPublicKeyInfoPem(), key.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>CA가 장치 인증서를 서명한다.
    /// 인증서는 ServerAuth+ClientAuth: 서버·클라이언트 양쪽 공용.</summary>
    public static string IssueDevice(string caCertPem, string caKeyPem, string devicePublicPem,
        string deviceId, string companyId)
    {
        using X509Certificate2 ca = X509Certificate2.CreateFromPem(
            caCertPem.AsSpan(), caKeyPem.AsSpan());
        using ECDsa pub = ECDsa.Create();
        pub.ImportFromPem(devicePublicPem.AsSpan());
        // The request holds only the device's public key, so the device's private key never
        // reaches this method. The CA's private key, loaded with ca, signs the result in
        // req.Create.
        CertificateRequest req = new($"CN={deviceId}, O={companyId}", pub, HashAlgorithmName.SHA256)
        {
            CertificateExtensions =
            {
                new X509BasicConstraintsExtension(false, false, 0, true),
                new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true),
            },
        };
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1"), new Oid("1.3.6.1.5.5.7.3.2")], false));   // serverAuth, clientAuth
        // Sixteen random bytes give a 128-bit serial. Clearing the top bit of the first byte keeps
        // the DER INTEGER positive; for example, a first byte of 0xC3 becomes 0x43.
        byte[] serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;                                  // ASN.1 INTEGER 양수
        using X509Certificate2 cert = req.Create(
            ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10), serial);
        return cert.ExportCertificatePem();
    }

    /// <summary>인증서 PEM을 비밀키와 합쳐 비밀키를 가진 인증서로 읽는다.</summary>
    public static X509Certificate2 WithKey(string certPem, string keyPem)
    {
        using X509Certificate2 plain = X509Certificate2.CreateFromPem(certPem.AsSpan(), keyPem.AsSpan());
        // Exporting to PKCS#12 and loading it again gives a certificate that holds its own private
        // key, apart from plain, which is disposed when the method returns.
        return X509CertificateLoader.LoadPkcs12(plain.Export(X509ContentType.Pfx), null);
    }

    /// <summary>인증서가 이 회사 CA가 서명한 것인가 (자체 완결형 검증).</summary>
    public static bool IsIssuedBy(X509Certificate2 cert, X509Certificate2 ca)
    {
        using X509Chain chain = new();
        // Only the given CA is trusted as a root and revocation is not checked, so the result
        // depends on signatures, constraints and validity periods. The thumbprint check on the
        // last element confirms the chain ended at this exact CA.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
        return chain.Build(cert)
            && chain.ChainElements[^1].Certificate.Thumbprint == ca.Thumbprint;
    }

    /// <summary>CA 인증서의 SHA-256 지문(Crockford Base32) — 인증서 원본 바이트 전체에서 계산한다.</summary>
    public static string Fingerprint(string caCertPem)
    {
        using X509Certificate2 cert = X509Certificate2.CreateFromPem(caCertPem.AsSpan());
        // The hash is taken over the whole DER encoding. Its 32 bytes, which are 256 bits, come
        // out of Crockford.Encode as 52 characters.
        return Crockford.Encode(SHA256.HashData(cert.RawData));
    }

    /// <summary>인증서의 Thumbprint(16진 문자열).</summary>
    public static string Thumbprint(string certPem)
    {
        using X509Certificate2 cert = X509Certificate2.CreateFromPem(certPem.AsSpan());
        return cert.Thumbprint!;
    }

    /// <summary>CA 인증서에 든 공개키 (정책·인증서 서명 검증)</summary>
    public static ECDsa CaPublicKey(string caCertPem)
    {
        using X509Certificate2 cert = X509Certificate2.CreateFromPem(caCertPem.AsSpan());
        // The caller owns the returned key and must dispose it. It is a separate object, so it
        // stays usable after cert is disposed.
        return cert.GetECDsaPublicKey()!;
    }
}
