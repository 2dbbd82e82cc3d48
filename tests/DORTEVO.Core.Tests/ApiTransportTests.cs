/*
 * Checks how ApiTransport reads answers and sets headers, against a Loopback server whose reply
 * depends only on the path. A successful body must wrap its value in "data". A failure becomes an
 * ApiException that carries the status, the error code and a message ending in the status followed
 * by the reason, else the error, else the raw body. The transport goes through a MirrorRouter that
 * is built after the API setting points at the loopback server.
 */
using System.Net;
using DORTEVO.Core.Api;
using DORTEVO.Core.Mirrors;
using DORTEVO.Core.Models;
using Xunit;

namespace DORTEVO.Core.Tests;

public sealed class ApiTransportTests : IDisposable
{
    /// <summary>
    /// Any path not listed, such as /raw, gets 500 with a plain-text body.
    /// </summary>
    private readonly Loopback _api = new((_, path) => path switch
    {
        "/device" => (200, """{"data":{"id":"d1","token":"t1","platform":"linux","is_banned":true,"is_enrolled":false}}"""),
        "/bare" => (200, """{"id":"d1"}"""),
        "/reason" => (402, """{"error":"NO_PLAN","reason":"plan expired"}"""),
        "/error" => (403, """{"error":"BANNED"}"""),
        _ => (500, "gateway broke"),
    });
    private readonly MirrorRouter _router;
    private readonly ApiTransport _http;

    public ApiTransportTests()
    {
        Loopback.UseAsApi(_api.Url);
        _router = new MirrorRouter();
        _http = new ApiTransport(_router);
    }

    /// <summary>
    /// The router is disposed before the server it routes to.
    /// </summary>
    public void Dispose() { _router.Dispose(); _api.Dispose(); }

    [Fact]
    public async Task SuccessIsUnwrappedFromData_AndABodyWithoutDataFails()
    {
        var device = await _http.GetAsync<Device>(ApiTarget.Sdk, "/device", default);
        Assert.Equal(new Device("d1", "t1", "linux", true, false), device);

        var e = await Assert.ThrowsAsync<ApiException>(() => _http.GetAsync<Device>(ApiTarget.Sdk, "/bare", default));
        Assert.Equal(HttpStatusCode.OK, e.Status);
    }

    [Fact]
    public async Task FailureCarriesStatusCodeAndReasonThenErrorThenRawBody()
    {
        var reason = await Assert.ThrowsAsync<ApiException>(() => _http.GetAsync<Device>(ApiTarget.Sdk, "/reason", default));
        Assert.Equal((HttpStatusCode.PaymentRequired, "NO_PLAN"), (reason.Status, reason.Code));
        // This body has both a reason and an error, and the message uses the reason.
        Assert.EndsWith("402 plan expired", reason.Message);

        var error = await Assert.ThrowsAsync<ApiException>(() => _http.GetAsync<Device>(ApiTarget.Sdk, "/error", default));
        Assert.Equal((HttpStatusCode.Forbidden, "BANNED"), (error.Status, error.Code));
        Assert.EndsWith("403 BANNED", error.Message);

        var raw = await Assert.ThrowsAsync<ApiException>(() => _http.GetAsync<Device>(ApiTarget.Sdk, "/raw", default));
        // The body is not JSON, so there is no code, and the whole body ends the message.
        Assert.Equal((HttpStatusCode.InternalServerError, null), (raw.Status, raw.Code));
        Assert.EndsWith("500 gateway broke", raw.Message);
    }

    [Fact]
    public async Task DeviceTokenAndFinalPointHeadersGoOutAsTheTargetSays()
    {
        await _http.GetAsync<Device>(ApiTarget.Sdk, "/device", default);
        _http.DeviceToken = "tok";
        await _http.GetAsync<Device>(ApiTarget.DortevoApp, "/device", default);
        await _http.GetAsync<Device>(ApiTarget.Account, "/device", default);

        // The requests queue up in the order sent, because each call is awaited before the next; a
        // header that was not sent reads as null.
        var sent = _api.Requests.Select(r => (r.Headers[ApiTransport.DeviceTokenHeader], r.Headers[ApiTransport.FinalPointHeader]));
        // The Sdk call made before a token is set sends neither header; the later two carry the
        // token and a final point that follows their target.
        Assert.Equal(new (string?, string?)[] { (null, null), ("tok", "dortevo"), ("tok", "account") }, sent);
    }
}
