using System.Formats.Asn1;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace DORTEVO.Core.Mirrors;

/// <summary>
/// Cert-pin validator for mirror-router transport endpoints. Replaces .NET's default
/// chain check with a check against a pinned root CA public key.
///
/// Two paths accept the connection:
///   1. A chain element's SubjectPublicKeyInfo fixed-time-equals the pinned one, and the leaf's
///      chain, built again with that element as its only trusted root, is valid.
///   2. Otherwise, the leaf's signature verifies with the pinned root's RSA key
///      (PKCS#1 v1.5), which covers peers that send the leaf alone.
///
/// Don't widen this without thinking.
/// </summary>
public static class RootCaValidator
{
    // Pinned root CA RSA SubjectPublicKeyInfo (DER, base64).
    private static readonly byte[] ExpectedRootSpki = Convert.FromBase64String(
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAxpYFnlxVwR1HMMoWyJ1wZa6F7twpmxIFc+dwJIr87XfABZmxSau4mIZVx+8/xCVDuh/T3NRiyiArjcdyK69iLHkypxXTy2wGl6jUzQxNzj7j/tmPSAmfAmQuy1dPvlhZGqG0GVhjOyY8fke+36WB5o179J0sEzpVUoyd5viHCZnuORPh5PghnYYi3m4rEYxXdlyQlqq9PemfeDiPyIOarNR5Oyy8XSfEyvEpxTZbapFrPvTyz/BLIK2pYYhW6VbHIk+o1T1BTZsucxvD84nmn82gHguRCIClGnb6M8q0es67rTF09wX9Iw9rh3nXhG/pN6UHF+olGnKWc4JkGFaOSwIDAQAB");

    /// <summary>
    /// Certificate validation callback for SslStream. Logs every decision step
    /// (chain element count, leaf-signature verify outcome) through the optional
    /// <paramref name="log"/>.
    /// </summary>
    public static bool Validate(X509Certificate2? leaf, X509Chain? chain, ILogger? log = null)
    {
        // Pin check: a chain element matching our pinned SPKI that the leaf's chain reaches.
        if (chain is not null)
        {
            // Elements come from the platform's chain build, which names an issuer without
            // proving it signed. An element matching the pinned key accepts the connection only
            // once the chain is built again with that element as its one trusted root.
            foreach (var element in chain.ChainElements)
            {
                byte[] spki;
                // An element whose key can't be exported is skipped rather than failing the whole
                // check.
                try { spki = element.Certificate.PublicKey.ExportSubjectPublicKeyInfo(); }
                catch { continue; }
                // Compares the full DER SubjectPublicKeyInfo. A length mismatch returns false.
                if (CryptographicOperations.FixedTimeEquals(spki, ExpectedRootSpki) && leaf is not null)
                {
                    using var rooted = new X509Chain();
                    rooted.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    rooted.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    rooted.ChainPolicy.CustomTrustStore.Add(element.Certificate);
                    foreach (var other in chain.ChainElements) rooted.ChainPolicy.ExtraStore.Add(other.Certificate);
                    var linked = rooted.Build(leaf);
                    log?.LogDebug("RootCaValidator: chain element matched pinned Root CA SPKI; chain to it valid -> {Ok}", linked);
                    if (linked) return true;
                }
            }
        }

        // No chain element matched: fall back to verifying the leaf's signature
        // against the pinned root key.
        if (leaf is null)
        {
            log?.LogInformation(
                "RootCaValidator: chain has {Count} element(s), none match Root CA SPKI; no leaf to fall back on",
                chain?.ChainElements.Count ?? 0);
            return false;
        }

        // Any parse or crypto failure in the fallback rejects the certificate.
        try
        {
            var ok = VerifyLeafSignedByRoot(leaf);
            log?.LogInformation(
                "RootCaValidator: chain partial ({Count} element(s)); leaf '{Subject}' signed-by-root -> {Ok}",
                chain?.ChainElements.Count ?? 0, leaf.Subject, ok);
            return ok;
        }
        catch (Exception e)
        {
            log?.LogInformation(
                "RootCaValidator: leaf '{Subject}' signature verify threw: {Error} ({Type})",
                leaf.Subject, e.Message, e.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Extract the leaf's TBSCertificate + signature bytes from its DER and verify
    /// the signature using the pinned root CA's public key.
    /// </summary>
    private static bool VerifyLeafSignedByRoot(X509Certificate2 leaf)
    {
        var reader = new AsnReader(leaf.RawData, AsnEncodingRules.DER);
        var outer = reader.ReadSequence();   // Certificate
        // Keeps the TBSCertificate's own tag and length, which is exactly the byte range the
        // signature covers.
        var tbsEncoded = outer.ReadEncodedValue();   // raw TBSCertificate, signature input
        var tbsBytes = tbsEncoded.ToArray();
        var sigAlg = outer.ReadSequence();           // signatureAlgorithm
        var sigOid = sigAlg.ReadObjectIdentifier();
        // The unused-bits count is discarded because RSA signatures are whole bytes.
        var sigBytes = outer.ReadBitString(out _);   // signature

        // Only RSA PKCS#1 v1.5 with SHA-256, SHA-384 or SHA-512 is accepted. Any other OID throws,
        // which rejects the certificate.
        var hashAlg = sigOid switch
        {
            "1.2.840.113549.1.1.11" => HashAlgorithmName.SHA256,
            "1.2.840.113549.1.1.12" => HashAlgorithmName.SHA384,
            "1.2.840.113549.1.1.13" => HashAlgorithmName.SHA512,
            _ => throw new NotSupportedException("unsupported signature algorithm OID: " + sigOid),
        };

        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(ExpectedRootSpki, out _);
        // Passes only if the pinned root itself signed the leaf, so a leaf issued by an
        // intermediate fails here.
        return rsa.VerifyData(tbsBytes, sigBytes, hashAlg, RSASignaturePadding.Pkcs1);
    }
}
