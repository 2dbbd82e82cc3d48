using DORTEVO.Core.Api;
using DORTEVO.Core.Mirrors;
using DORTEVO.Core.Models;
using DORTEVO.Core.Platform;
using DORTEVO.Core.Services;
using DORTEVO.Core.Storage;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace DORTEVO.Core.Tests;

public sealed class DeviceServiceTests : IDisposable
{
    private sealed class FakePlatform : IPlatform
    {
        public string Name => "linux";
        public string DeviceName => "test-box";
        public string AppVersion => "1.0";
        public string DataDirectory => "";
        public void OpenUrl(string url) { }
        public void Post(Action action) => action();
        public bool LaunchAtLogin { get; set; }
        public event EventHandler<bool> NetworkAvailabilityChanged { add { } remove { } }
        public bool IsNetworkAvailable => true;
    }

    private int _registrations;
    private readonly Loopback _api;
    private readonly string _dir = Directory.CreateTempSubdirectory("dortevo-tests").FullName;

    public DeviceServiceTests()
    {
        _api = new((method, path) => (method, path) switch
        {
            ("GET", "/health") => (200, Loopback.Healthy),
            ("POST", "/device") => (200, $$$"""{"data":{"id":"d1","token":"t{{{Interlocked.Increment(ref _registrations)}}}","platform":"linux"}}"""),
            ("PUT", "/device/d1") => (200, """{"data":{"id":"d1","name":"test-box","is_current":true,"is_plus":false}}"""),
            _ => (404, """{"error":"NOT_FOUND"}"""),
        });
        Loopback.UseAsApi(_api.Url);
    }

    public void Dispose() { _api.Dispose(); Directory.Delete(_dir, true); }

    private async Task<(Device Device, ApiTransport Http)> StartAsync()
    {
        var router = new MirrorRouter();
        var http = new ApiTransport(router);
        var service = new DeviceService(new SdkApi(http, "app-token"), new AppApi(http), http, router,
            new JsonFile<Device>(Path.Combine(_dir, "device.json")), new JsonFile<MirrorList>(Path.Combine(_dir, "mirrors.json")),
            new FakePlatform(), NullLogger<DeviceService>.Instance);
        return (await service.StartAsync(), http);
    }

    [Fact]
    public async Task RegistersOnFirstStart_ReusesTheStoredDeviceNext_AndSetsTheToken()
    {
        var (first, firstHttp) = await StartAsync();
        var (second, secondHttp) = await StartAsync();

        Assert.Equal(1, _registrations);
        Assert.Equal(("d1", "t1"), (first.Id, first.Token));
        Assert.Equal(first, second);
        Assert.Equal(("t1", "t1"), (firstHttp.DeviceToken, secondHttp.DeviceToken));
    }
}
