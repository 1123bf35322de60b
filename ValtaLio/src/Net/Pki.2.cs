/*
 * Creates a self-signed ECDSA P-256 company CA, generates device key pairs and issues device
 * certificates signed by that CA. Keys and certificates travel as PEM strings, so IssueDevice
 * takes the CA PEMs from CreateCa and a public key PEM such as the one CreateDeviceKey returns.
 * IsIssuedBy checks a device certificate against the CA. Fingerprint turns the CA certificate into
 * a SHA-256 hash written in Crockford base32, which people can read out and compare.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ValtaLio.Net;

/// <summary>회사 인증서(PKI) 생성/서명/검증.</summary>
public static class Pki
{
    /// <summary>회사 CA 생성. 반환 (cert PEM, key PEM)</summary>
    public static (string CertPem, string KeyPem) CreateCa(string companyId)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest($"CN=Syvenia Company CA, O={companyId}", key,
            HashAlgorithmName.SHA256);
        // Marks the certificate as a CA with no path length limit, and makes the extension
        // critical.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));

        // The validity starts one day back, so a peer whose clock runs slightly behind still
        // accepts the certificate.
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(30));
        return (cert.ExportCertificatePem(), key.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>PC 키쌍 생성 (PC가 비공개 보관). 반환 (공개키 PEM, 비공개키 PEM).</summary>
    public static (string PubPem, string KeyPem) CreateDeviceKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (key.ExportSubjectPublicKeyInfoPem(), key.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>서버가 PC 공개키에 서명한 인증서 발급.</summary>
    public static string IssueDevice(string caCertPem, string caKeyPem, string devicePublicPem,
        string deviceId, string companyId)
    {
        // Loading with the key binds the CA's private key to its certificate, which req.Create
        // needs in order to sign.
        using var ca = X509Certificate2.CreateFromPem(caCertPem, caKeyPem);
        using var pub = ECDsa.Create();
        pub.ImportFromPem(devicePublicPem);

        var req = new CertificateRequest($"CN={deviceId}, O={companyId}", pub, HashAlgorithmName.SHA256);
        // The certificate is not a CA, so it cannot be used to sign other certificates.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        // 서버(TLS)·클라이언트 인증 겸용
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1"), new("1.3.6.1.5.5.7.3.2") }, false));

        var serial = RandomNumberGenerator.GetBytes(16);
        // Clearing the top bit keeps the serial positive when it is read as a DER integer.
        serial[0] &= 0x7F;
        // req.Create throws if the ten-year notAfter falls after the CA's own notAfter.
        using var cert = req.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10), serial);
        return cert.ExportCertificatePem();
    }

    public static X509Certificate2 WithKey(string certPem, string keyPem)
    {
        using var tmp = X509Certificate2.CreateFromPem(certPem, keyPem);
        // Exporting to PFX and loading it again gives a certificate whose private key is imported
        // from PKCS#12 and is not the one built in memory from PEM.
        return X509CertificateLoader.LoadPkcs12(tmp.Export(X509ContentType.Pfx), null);
    }

    public static bool IsIssuedBy(X509Certificate2 cert, X509Certificate2 ca)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
        // Revocation is not checked, and NoFlag leaves every other check on, so an expired
        // certificate fails.
        if (!chain.Build(cert)) return false;
        // The chain must end at this exact CA, which is confirmed by comparing thumbprints.
        return chain.ChainElements[^1].Certificate.Thumbprint == ca.Thumbprint;
    }

    public static string Fingerprint(string caCertPem)
    {
        using var c = X509Certificate2.CreateFromPem(caCertPem);
        // The SHA-256 hash is 256 bits, which gives 51 full 5-bit characters plus one padded
        // character, 52 in total.
        return Crockford.Encode(SHA256.HashData(c.RawData));
    }

    public static string Thumbprint(string certPem)
    {
        using var c = X509Certificate2.CreateFromPem(certPem);
        return c.Thumbprint;
    }

    public static ECDsa CaPublicKey(string caCertPem)
    {
        using var c = X509Certificate2.CreateFromPem(caCertPem);
        return c.GetECDsaPublicKey()!;
    }
}

public static class Crockford
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static string Encode(ReadOnlySpan<byte> data)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            // Bits are taken from the top of buffer, and bits never goes above 12, so the high
            // bits that overflow the int are never read.
            buffer = buffer << 8 | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        // The leftover bits are padded with zeros on the right. For example, byte 0xFF gives 'Z'
        // for its top five bits, and its last three bits, shifted left by two to 28, give 'W'.
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    /// <summary>
    /// Uppercases the text, drops separators and maps the look-alike letters, so a typed "ab-lo"
    /// becomes "AB10" and can be compared with Encode output.
    /// </summary>
    public static string Normalize(string text)
        => new(text.ToUpperInvariant().Where(char.IsLetterOrDigit)
            .Select(c => c switch { 'I' or 'L' => '1', 'O' => '0', _ => c }).ToArray());
}
