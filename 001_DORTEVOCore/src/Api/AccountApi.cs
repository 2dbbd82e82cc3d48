using DORTEVO.Core.Models;

namespace DORTEVO.Core.Api;

/// <summary>The central account backend — account sign-in and plans.</summary>
public sealed class AccountApi(ApiTransport http)
{
    /// <summary>
    /// Sent as client_id on every authorization-code exchange.
    /// </summary>
    public const string ClientId = "dortevo";

    /// <summary>Redeems the sign-in's authorization code for a session.
    /// <paramref name="deviceName"/> names this device for the account.</summary>
    public Task<IssuedSession> TokenAsync(string code, string verifier, string redirectUri,
        string deviceName, CancellationToken ct = default)
        => http.PostAsync<IssuedSession>(ApiTarget.Account, "/auth/token", new
        {
            grant_type = "authorization_code",
            client_id = ClientId,
            code,
            redirect_uri = redirectUri,
            code_verifier = verifier,
            device_name = deviceName,
        }, ct);

    /// <summary>Ends the session at its issuer, with the session as bearer.</summary>
    public Task<object?> LogoutAsync(string session, CancellationToken ct = default)
        => http.PostAsync<object>(ApiTarget.Account, "/auth/logout", null, ct, session);

    /// <summary>The plans offered for this product and, when given, the country.</summary>
    public async Task<IReadOnlyList<Plan>> PlansAsync(string countryCode, CancellationToken ct = default)
    {
        // A null or empty code leaves the country filter off; "DE", for example, appends
        // "&country=DE".
        var country = string.IsNullOrEmpty(countryCode) ? "" : "&country=" + Uri.EscapeDataString(countryCode);
        var offers = await http
            .GetAsync<Offers>(ApiTarget.Account, "/plans?product=dortevo" + country, ct)
            .ConfigureAwait(false);
        // The currency in the response is dropped; callers only get the plan list.
        return offers.Plans;
    }

    /// <summary>What /plans returns.</summary>
    private sealed record Offers(string Currency, List<Plan> Plans);
}
