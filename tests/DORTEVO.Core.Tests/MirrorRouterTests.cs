/*
 * Checks which endpoint MirrorRouter picks, with the default API and four mirrors each served by a
 * Loopback server. The first mirror cannot be connected to and the second reports DEGRADED, so the
 * third is the first healthy one and the fourth is never reached. Every Changed event is recorded,
 * so the tests can count switches.
 */
using DORTEVO.Core.Mirrors;
using Xunit;

namespace DORTEVO.Core.Tests;

public sealed class MirrorRouterTests : IDisposable
{
    /// <summary>
    /// The default server's handler reads this on each request, so a test can take the default down
    /// or bring it back between reevaluations.
    /// </summary>
    private bool _defaultUp = true;
    private readonly Loopback _default, _sick, _first, _second;
    private readonly MirrorRouter _router;
    private readonly List<ActiveEndpoint> _changes = [];

    public MirrorRouterTests()
    {
        _default = new((_, _) => _defaultUp ? (200, Loopback.Healthy) : (503, "down"));
        _sick = new((_, _) => (200, """{"data":{"status":"DEGRADED"}}"""));
        _first = new((_, _) => (200, Loopback.Healthy));
        _second = new((_, _) => (200, Loopback.Healthy));
        Loopback.UseAsApi(_default.Url);
        _router = new MirrorRouter();
        _router.Changed += (_, ep) => _changes.Add(ep);
        _router.SetMirrors([Regular(Loopback.ClosedUrl), Regular(_sick.Url), Regular(_first.Url), Regular(_second.Url)]);
    }

    public void Dispose() { _router.Dispose(); _default.Dispose(); _sick.Dispose(); _first.Dispose(); _second.Dispose(); }

    private static Mirror Regular(string url) => new(MirrorTypes.Regular, url, null);

    [Fact]
    public async Task HealthyDefaultWinsOverHealthyMirrors()
    {
        _defaultUp = false;
        await _router.ReevaluateAsync();
        _defaultUp = true;
        await _router.ReevaluateAsync();

        Assert.Equal(ActiveEndpoint.Default, _router.Current);
        Assert.Equal(_default.Url, _changes[^1].BaseUrl);
    }

    [Fact]
    public async Task DefaultDown_FirstHealthyMirrorWinsOnce_AndNoneHealthyKeepsCurrent()
    {
        _defaultUp = false;
        await _router.ReevaluateAsync();
        // A second pass in the same state must not raise Changed again.
        await _router.ReevaluateAsync();

        Assert.Equal(_first.Url, _router.Current.BaseUrl);
        Assert.Equal(_first.Url, Assert.Single(_changes).BaseUrl);

        _router.SetMirrors([Regular(Loopback.ClosedUrl), Regular(_sick.Url)]);
        await _router.ReevaluateAsync();

        Assert.Equal(_first.Url, _router.Current.BaseUrl);
        Assert.Single(_changes);
    }
}
