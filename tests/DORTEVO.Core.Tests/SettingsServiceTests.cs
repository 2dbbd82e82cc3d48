/*
 * Checks that SettingsService.LoadAsync replaces an empty protocol list and an unknown DNS value
 * with defaults while keeping the other saved fields, and that a change made with Update before
 * loading survives the load. Each service is built fresh over the same settings.json in a
 * temporary folder for each test.
 */
using DORTEVO.Core.Models;
using DORTEVO.Core.Services;
using DORTEVO.Core.Storage;
using Xunit;

namespace DORTEVO.Core.Tests;

public sealed class SettingsServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dortevo-tests").FullName;
    private string FilePath => Path.Combine(_dir, "settings.json");

    public void Dispose() => Directory.Delete(_dir, true);

    private SettingsService Service() => new(new JsonFile<SettingsData>(FilePath));

    [Fact]
    public async Task LoadRepairsEmptyProtocolsAndUnknownDns_AndKeepsAnEditMadeBeforeIt()
    {
        await File.WriteAllTextAsync(FilePath, """{"protocols":[],"dns":99,"connect_on_launch":true}""");
        var repaired = Service();
        await repaired.LoadAsync();
        Assert.Equal(Protocols.Default, repaired.Data.Protocols);
        Assert.Equal(DnsProvider.Quad9, repaired.Data.Dns);
        Assert.True(repaired.Data.ConnectOnLaunch);

        var edited = Service();
        // Update runs before LoadAsync, yet after loading the file still supplies
        // connect_on_launch while the edited DNS stays.
        edited.Update(d => d with { Dns = DnsProvider.Google });
        await edited.LoadAsync();
        Assert.Equal(DnsProvider.Google, edited.Data.Dns);
        Assert.True(edited.Data.ConnectOnLaunch);
    }
}
