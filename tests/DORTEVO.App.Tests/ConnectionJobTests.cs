using Avalonia.Headless.XUnit;
using DORTEVO.Core.Services;
using DORTEVO.Core.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DORTEVO.App.Tests;

public class ConnectionJobTests
{
    /// <summary>Polls until <paramref name="done"/> holds, letting the dispatcher run between tries.</summary>
    internal static async Task Until(Func<bool> done, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(50);
        }
    }

    [AvaloniaFact]
    public async Task FastestLocationConnects()
    {
        using var stubs = new StandIns();
        await using var services = stubs.Services();
        var shell = services.GetRequiredService<ShellViewModel>();
        await shell.InitializeAsync();
        Assert.Null(shell.StartError);

        await shell.Home.ToggleCommand.ExecuteAsync(null);
        await Until(() => shell.Connection.Phase == ConnectionPhase.Connected);

        Assert.True(shell.Home.IsProtected);
        Assert.NotEmpty(shell.Home.EntryServer);
    }
}
