/*
 * Creates a random 32-byte verifier, its S256 challenge and a 16-byte state, all as unpadded
 * base64url.
 */
using System.Security.Cryptography;
using System.Text;

namespace DORTEVO.Core.Auth;

/// <summary>PKCE S256 verifier/challenge pair plus a random state value.</summary>
public sealed record PkceRequest(string Verifier, string Challenge, string State)
{
    public static PkceRequest Create()
    {
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // Hashes the verifier's ASCII text, not its raw bytes.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));
        return new PkceRequest(verifier, challenge, state);
    }

    /// <summary>
    /// Example: 32 bytes encode to 44 characters ending in one '='; trimming leaves 43.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
