/*
 * Checks that RootCaValidator refuses a server certificate that the pinned root did not sign. The
 * cases are a self-signed leaf, a missing chain, and a leaf that names the pinned root as issuer.
 * That last leaf comes with a root certificate that carries the pinned public key but is signed by
 * the test's own key.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DORTEVO.Core.Mirrors;
using Xunit;

namespace DORTEVO.Core.Tests;

public sealed class SecurityTests
{
    [Fact]
    public void RootCaValidatorRefusesALeafThePinnedRootDidNotSign()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=api.vendor.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var leaf = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using var chain = new X509Chain();
        // Revocation checking is off so that building the chain makes no network request.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.Build(leaf);

        Assert.False(RootCaValidator.Validate(leaf, chain));
        Assert.False(RootCaValidator.Validate(leaf, null));

        // A peer sends a leaf of its own naming the pinned root as issuer, and a certificate with
        // the pinned key: the platform's chain takes that in, though the key never signed the leaf.
        var pinned = (byte[])typeof(RootCaValidator).GetField("ExpectedRootSpki", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var rootName = new X500DistinguishedName("CN=Pinned Root CA");
        var signer = X509SignatureGenerator.CreateForRSA(key, RSASignaturePadding.Pkcs1);
        // The root's subject key is the pinned one, but the signer uses the test's RSA key, so no
        // signature in this chain was made with the pinned key.
        var rootRequest = new CertificateRequest(rootName, PublicKey.CreateFromSubjectPublicKeyInfo(pinned, out _), HashAlgorithmName.SHA256);
        rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        // Both certificates are valid from a day ago to a day ahead, so dates play no part in the
        // refusal; they get different serial numbers.
        using var root = rootRequest.Create(rootName, signer, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1), [1]);
        using var forged = request.Create(rootName, signer, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1), [2]);
        using var sent = new X509Chain();
        sent.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        sent.ChainPolicy.ExtraStore.Add(root);
        sent.Build(forged);
        // Shows that the platform chain took in the made-up root, so the refusal below must come
        // from the validator's own check.
        Assert.Contains(sent.ChainElements, e => e.Certificate.Thumbprint == root.Thumbprint);
        Assert.False(RootCaValidator.Validate(forged, sent));
    }
}
