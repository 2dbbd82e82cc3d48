/*
 * Builds the browser URLs for the identity site: the OAuth authorize URL from a PKCE request and
 * optional method, and a checkout URL from a price. Billing, support, terms and privacy are fixed
 * links.
 */
using System.Security.Cryptography;
using System.Text;
using DORTEVO.Core.Models;

namespace DORTEVO.Core.Auth;

/// <summary>Web destinations: auth, billing, support, terms.</summary>
public static class MelsabexWeb
{
    public const string BaseUrl = "https://id.vendor.example";

    /// <summary>
    /// OAuth redirect URI using the app's custom <c>dortevo://</c> scheme.
    /// </summary>
    public const string RedirectUri = "dortevo://auth";

    public const string Billing = "https://id.vendor.example/billing";
    public const string Support = "https://vendor.example/support/contact";
    public const string Terms = "https://vendor.example/legal/terms-of-service";
    public const string Privacy = "https://vendor.example/legal/privacy-policy";

    public static string Authorize(PkceRequest pkce, string? method = null)
    {
        // The redirect URI is escaped. The challenge and state are appended raw because
        // PkceRequest's base64url output uses only A-Z, a-z, 0-9, '-' and '_'.
        var sb = new StringBuilder()
            .Append("client_id=").Append(Api.AccountApi.ClientId)
            .Append("&redirect_uri=").Append(Uri.EscapeDataString(RedirectUri))
            .Append("&response_type=code")
            .Append("&code_challenge=").Append(pkce.Challenge)
            .Append("&code_challenge_method=S256")
            .Append("&state=").Append(pkce.State);
        // The method parameter is added only when it is non-null and non-empty, and it is escaped.
        if (!string.IsNullOrEmpty(method)) sb.Append("&method=").Append(Uri.EscapeDataString(method));
        return $"{BaseUrl}/authorize?{sb}";
    }

    public static string Checkout(Price price) =>
        $"{BaseUrl}/buy?price={Uri.EscapeDataString(price.Id)}&interval={Uri.EscapeDataString(price.Interval)}&count={price.IntervalCount}&return_to={Uri.EscapeDataString("dortevo://plus")}";
}
