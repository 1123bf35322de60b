/*
 * Signs a Policy with the CA private key and verifies an envelope against the CA certificate's
 * public key.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Syvenia.Core;

namespace ValtaLio.Net;

public static class PolicySigning
{
    public static SignedEnvelope Sign(Policy policy, string caKeyPem)
        => Signing.Sign(policy, caKeyPem);

    public static Policy? Verify(SignedEnvelope env, string caCertPem)
    {
        using var cert = X509Certificate2.CreateFromPem(caCertPem);
        // Only the public key is taken from the certificate and rewrapped as a PUBLIC KEY PEM.
        return Signing.Verify<Policy>(env,
            PemEncoding.WriteString("PUBLIC KEY", cert.PublicKey.ExportSubjectPublicKeyInfo()));
    }
}
