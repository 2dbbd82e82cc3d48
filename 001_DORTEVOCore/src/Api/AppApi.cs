using DORTEVO.Core.Models;

namespace DORTEVO.Core.Api;

/// <summary>The registered .APP backend — account state: devices, subscription, user. The device
/// token is sent by <see cref="ApiTransport"/> on every request.</summary>
public sealed class AppApi(ApiTransport http)
{
    /// <summary>The devices of this account.</summary>
    public Task<List<AppDevice>> DevicesAsync(CancellationToken ct = default)
        => http.GetAsync<List<AppDevice>>(ApiTarget.DortevoApp, "/device", ct);

    /// <summary>
    /// The body serializes as {"name": ...}; the transport never adds a bearer to a PUT.
    /// </summary>
    public Task<AppDevice> RenameAsync(string deviceId, string name, CancellationToken ct = default)
        => http.PutAsync<AppDevice>(ApiTarget.DortevoApp, $"/device/{Esc(deviceId)}", new { name }, ct);

    /// <summary>Reads the current subscription.</summary>
    public Task<Subscription> SubscriptionAsync(string deviceId, CancellationToken ct = default)
        => http.GetAsync<Subscription>(ApiTarget.DortevoApp, $"/device/{Esc(deviceId)}/subscription", ct);

    /// <summary>Asks the server to re-check the subscription right away.</summary>
    public Task<Subscription> RefreshSubscriptionAsync(string deviceId, CancellationToken ct = default)
        => http.PostAsync<Subscription>(ApiTarget.DortevoApp, $"/device/{Esc(deviceId)}/subscription/refresh", new { }, ct);

    /// <summary>
    /// Reads the account user this device is currently signed into.
    /// </summary>
    public Task<User> UserAsync(string deviceId, CancellationToken ct = default)
        => http.GetAsync<User>(ApiTarget.DortevoApp, $"/device/{Esc(deviceId)}/user", ct);

    /// <summary>Signs the device in with the account session as bearer.</summary>
    public Task<User> SignInAsync(string deviceId, string session,
        CancellationToken ct = default)
        => http.PostAsync<User>(ApiTarget.DortevoApp, $"/device/{Esc(deviceId)}/user", new { }, ct, session);

    /// <summary>Signs the device out of its account.</summary>
    public Task<object?> SignOutAsync(string deviceId, CancellationToken ct = default)
        => http.DeleteAsync<object>(ApiTarget.DortevoApp, $"/device/{Esc(deviceId)}/user", null, ct);

    /// <summary>Removes this device together with its account.</summary>
    public Task<object?> DeleteAccountAsync(string deviceId,
        CancellationToken ct = default)
        => http.DeleteAsync<object>(ApiTarget.DortevoApp, $"/device/{Esc(deviceId)}", new { account = true }, ct);

    /// <summary>
    /// Escaped so a slash or question mark in a device id stays part of its path segment.
    /// </summary>
    private static string Esc(string s) => Uri.EscapeDataString(s);
}
