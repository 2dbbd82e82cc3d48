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
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.Build(leaf);

        Assert.False(RootCaValidator.Validate(leaf, chain));
        Assert.False(RootCaValidator.Validate(leaf, null));
    }
}
