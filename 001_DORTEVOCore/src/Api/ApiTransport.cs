/*
 * Every API call goes through SendAsync. It adds the device token header when one is set, a
 * final-point header chosen by the target, an optional bearer and a snake_case JSON body. It sends
 * through the router's pooled client, or through a fresh one, and returns only the "data" member
 * of a 2xx response. Non-2xx responses become an ApiException built by Failure. DeviceToken is
 * shared mutable state read on each send, so setting it changes every later request.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using DORTEVO.Core.Mirrors;
using Microsoft.Extensions.Logging;

namespace DORTEVO.Core.Api;

/// <summary>Which registered service a request addresses — chosen by the final-point header.</summary>
public enum ApiTarget { Sdk, DortevoApp, Account }

/// <summary>The single HTTP path every API call goes through, over the clients the
/// <see cref="IMirrorRouter"/> provides.</summary>
public sealed class ApiTransport
{
    /// <summary>
    /// Sdk requests carry no final-point header; only DortevoApp and Account name their service.
    /// </summary>
    public const string FinalPointHeader = "final-point";

    /// <summary>The header that carries the registered device's token on every request.</summary>
    public const string DeviceTokenHeader = "x-device-token";

    /// <summary>
    /// Names are snake_case both ways and reads ignore case, so DeviceName goes out as device_name.
    /// Null members are left out of request bodies.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };

    private readonly IMirrorRouter _router;
    /// <summary>
    /// Null or empty means no device token header is sent.
    /// </summary>
    public string? DeviceToken { get; set; }

    public ApiTransport(IMirrorRouter router, ILogger<ApiTransport>? log = null)
    {
        _router = router;
        // Falls back to a no-op logger so _log is never null.
        _log = (ILogger?)log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }
    private readonly ILogger _log;

    public Task<T> GetAsync<T>(ApiTarget target, string path, CancellationToken ct, string? bearer = null)
        => SendAsync<T>(target, HttpMethod.Get, path, null, bearer, false, ct);

    public Task<T> PostAsync<T>(ApiTarget target, string path, object? body, CancellationToken ct,
        string? bearer = null)
        => SendAsync<T>(target, HttpMethod.Post, path, body, bearer, false, ct);

    /// <summary>
    /// Put and Delete never carry a bearer; only Get and Post pass one through.
    /// </summary>
    public Task<T> PutAsync<T>(ApiTarget target, string path, object? body, CancellationToken ct)
        => SendAsync<T>(target, HttpMethod.Put, path, body, null, false, ct);

    public Task<T> DeleteAsync<T>(ApiTarget target, string path, object? body, CancellationToken ct)
        => SendAsync<T>(target, HttpMethod.Delete, path, body, null, false, ct);

    /// <summary>A GET over a fresh connection rather than a pooled one.</summary>
    public Task<T> GetFreshAsync<T>(ApiTarget target, string path, CancellationToken ct)
        => SendAsync<T>(target, HttpMethod.Get, path, null, null, true, ct);

    private async Task<T> SendAsync<T>(ApiTarget target, HttpMethod method, string path, object? body,
        string? bearer, bool fresh, CancellationToken ct)
    {
            // The path is relative, so it resolves against the base address of whichever client
            // sends it.
            using var req = new HttpRequestMessage(method, path);
            if (!string.IsNullOrEmpty(DeviceToken)) req.Headers.Add(DeviceTokenHeader, DeviceToken);
            switch (target)
              {
                case ApiTarget.DortevoApp:
                  req.Headers.Add(FinalPointHeader, "dortevo");
                  break;
                case ApiTarget.Account:
                  req.Headers.Add(FinalPointHeader, "account");
                  break;
                // Sdk gets no final-point header.
                default:
                  break;
              }

            if (bearer is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            if (body is not null)
                req.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");

            _log.LogDebug("{Method} {Target} {Path}", method, target, path);
            // Only a fresh client is disposed here; a null makes the using a no-op, so the shared
            // active client stays open.
            using var freshClient = fresh ? _router.CreateFreshClient() : null;
            using var resp = await (freshClient ?? _router.GetActiveClient()).SendAsync(req, ct).ConfigureAwait(false);
            // The body is read before the status check so Failure can parse an error body.
            var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) throw Failure(resp.StatusCode, raw, target, path);
            try
              {
                using var doc = JsonDocument.Parse(raw);
                // This throw is not a JsonException, so it passes the catch below unchanged.
                if (!doc.RootElement.TryGetProperty("data", out var data))
                    throw new ApiException(resp.StatusCode, null, $"{target} {path}: response has no data");
                return data.Deserialize<T>(Json)!;
              }
            catch (JsonException e)
              {
                // Unparsable JSON, or data that does not fit T, is wrapped with the response
                // status.
                throw new ApiException(resp.StatusCode, null, $"{target} {path}: unreadable response", e);
              }
    }

    private static ApiException Failure(HttpStatusCode status, string raw, ApiTarget target, string path)
    {
        // Both fields stay null when the body is not JSON or lacks string values.
        string? error = null, reason = null;
        try {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                error = e.GetString();
            if (doc.RootElement.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String)
                reason = r.GetString();
        } catch (JsonException) { /* non-json body: the raw text is the detail */ }
        // The order is reason, then error, then the raw text cut to 200 characters. For
        // {"error":"x","reason":""} the detail is "x"; for a 500-character HTML page it is the
        // first 200 characters.
        var detail = string.IsNullOrEmpty(reason) ? error ?? (raw.Length > 200 ? raw[..200] : raw) : reason;
        // Code carries only the error field, never the reason.
        return new ApiException(status, error, $"{target} {path}: {(int)status} {detail}");
    }
}
