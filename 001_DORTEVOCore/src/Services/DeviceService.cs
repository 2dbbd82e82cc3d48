using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DORTEVO.Core.Api;
using DORTEVO.Core.Mirrors;
using DORTEVO.Core.Models;
using DORTEVO.Core.Platform;
using DORTEVO.Core.Storage;
using Microsoft.Extensions.Logging;

namespace DORTEVO.Core.Services;

/// <summary>
/// Device registration against the backend — required before any per-device
/// call (locations, tunnels).
/// </summary>
public sealed partial class DeviceService
{
    private readonly SdkApi _sdk;
    private readonly AppApi _app;
    private readonly ApiTransport _http;
    private readonly IMirrorRouter _mirrors;
    private readonly JsonFile<Device> _deviceFile;
    private readonly JsonFile<MirrorList> _mirrorFile;
    private readonly IPlatform _platform;
    private readonly ILogger<DeviceService> _log;

    public DeviceService(
        SdkApi sdk,
        AppApi app,
        ApiTransport http,
        IMirrorRouter router,
        JsonFile<Device> deviceFile,
        JsonFile<MirrorList> mirrorFile,
        IPlatform platform,
        ILogger<DeviceService> log
    )
    {
        _sdk = sdk;
        _app = app;
        _http = http;
        _mirrors = router;
        _deviceFile = deviceFile;
        _mirrorFile = mirrorFile;
        _platform = platform;
        _log = log;
    }

    /// <summary>The registered device, once startup has registered it.</summary>
    public Device? Current { get; private set; }

    /// <summary>
    /// Continuations of Started waiters are queued rather than run inline, so TrySetResult in
    /// StartAsync's finally block does not run waiter code before StartAsync returns.
    /// </summary>
    private readonly TaskCompletionSource _started = new(
        TaskCreationOptions.RunContinuationsAsynchronously
    );

    /// <summary>Completes once the first registration attempt has finished, whether it
    /// produced a device or not — it never throws, so waiters go on to their own calls and
    /// surface any failure there.</summary>
    public Task Started => _started.Task;

    /// <summary>Ensures a device registration exists and names it. Returns the device.</summary>
    public async Task<Device> StartAsync(CancellationToken ct = default)
    {
        try
        {
            // Mirrors come first so the registration below already goes through the chosen mirror.
            await UseMirrorsAsync(ct);
            var device = await EnsureDeviceAsync(ct);
            // Naming runs in the background and never delays startup. NameDeviceAsync catches
            // every exception, so the discarded task never faults.
            _ = NameDeviceAsync(device);
            return device;
        }
        finally
        {
            // An unregistered device isn't fatal here: waiters go on to their own calls
            // and surface any failure there.
            _started.TrySetResult();
        }
    }

    /// <summary>The stored device, or a new registration saved for the next start. Either way it
    /// becomes <see cref="Current"/> and its token goes out on every request.</summary>
    private async Task<Device> EnsureDeviceAsync(CancellationToken ct)
    {
        var device = await _deviceFile.LoadAsync(ct);
        if (device is null || string.IsNullOrEmpty(device.Token))
        {
            device = await _sdk.RegisterDeviceAsync(_platform.Name, ct);
            await _deviceFile.SaveAsync(device, ct);
            _log.LogInformation("device: registered {Id}", device.Id);
        }
        Current = device;
        _http.DeviceToken = device.Token;
        return device;
    }

    /// <summary>Reach the api through working mirrors: the stored list is applied and
    /// measured first, then the newest list is re-fetched on every launch, in the
    /// background — the choice must not wait on the network.</summary>
    private async Task UseMirrorsAsync(CancellationToken ct)
    {
        // Any failure except cancellation falls back to the default endpoint. Cancellation
        // propagates out of StartAsync, and Started still completes.
        try
        {
            var saved = await _mirrorFile.LoadAsync(ct);
            // A missing or empty stored list leaves the router's current mirrors in place.
            if (saved?.Mirrors is { Count: > 0 })
            {
                _mirrors.SetMirrors(saved.Mirrors);
            }
            await _mirrors.ReevaluateAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "mirrors: using the default endpoint");
        }

        // This is reached only when the step above was not cancelled. The refresh takes no token,
        // so once started it outlives the caller's cancellation.
        _ = RefreshMirrorsAsync();
    }

    /// <summary>Replaces the mirror list with the newest one on the endpoint, keeping the
    /// old one when the fetch fails: the next launch routes through it until a fetch
    /// succeeds.</summary>
    private async Task RefreshMirrorsAsync()
    {
        try
        {
            var fetched = await MirrorBootstrap.FetchAsync(_log);
            // A failed or empty fetch keeps both the stored list and the active one.
            if (fetched?.Mirrors is not { Count: > 0 })
            {
                return;
            }
            // The list is saved before it is applied, so the next launch starts from it even if
            // the reevaluation below throws.
            await _mirrorFile.SaveAsync(fetched);
            _mirrors.SetMirrors(fetched.Mirrors);
            await _mirrors.ReevaluateAsync();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "mirrors: refresh failed");
        }
    }

    // MARK: - Api reachability

    /// <summary>
    /// Forget the connections the http client holds, so the next request dials — and
    /// resolves — fresh.
    /// </summary>
    public void ResetConnections()
    {
        _mirrors.ResetConnections();
    }

    /// <summary>The addresses the active mirror serves from — what the API connection may
    /// dial right now. Empty with the route off, or when the active mirror has no
    /// addresses on record.</summary>
    public IReadOnlyList<IPAddress> ApiAddresses()
    {
        return _mirrors.ActiveAddresses();
    }

    /// <summary>Whether the api connection dials the mirror's published addresses — on with
    /// the route on, off when the host resolves on its own.</summary>
    public bool ApiUsesKnownAddresses
    {
        get => _mirrors.UseKnownAddresses;
        set => _mirrors.UseKnownAddresses = value;
    }

    /// <summary>Re-ping the mirrors and switch to a better one when there is.</summary>
    public async Task ReevaluateMirrorsAsync(CancellationToken ct = default)
    {
        try
        {
            await _mirrors.ReevaluateAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested through ct is logged as a stop. A cancellation raised
            // inside the router without ct lands in the warning below.
            _log.LogInformation("mirrors: probe stopped");
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "mirrors: reevaluate failed");
        }
    }

    private async Task NameDeviceAsync(Device device)
    {
        try
        {
            await _app.RenameAsync(device.Id, _platform.DeviceName);
        }
        catch (Exception ex)
        {
            _log.LogInformation("device: naming failed: {Error}", ex.Message);
        }
    }

    /// <summary>Re-reads the device from the server (e.g. to refresh availability counts).</summary>
    public async Task<Device> RefreshAsync(CancellationToken ct = default)
    {
        // The server's copy carries no usable token, so the transport's token is put on the new
        // record, or an empty string when there is none.
        var refreshed = await _sdk.GetDeviceAsync(ct) with { Token = _http.DeviceToken ?? "" };
        Current = refreshed;
        return refreshed;
    }
}
