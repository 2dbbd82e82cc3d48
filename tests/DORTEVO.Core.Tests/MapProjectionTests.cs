using DORTEVO.Core.ViewModels;
using Xunit;

namespace DORTEVO.Core.Tests;

public sealed class MapProjectionTests
{
    [Fact]
    public void PinsAWorldApartFitTheWholeSheetWithNoGapAtAnEdge()
    {
        // Los Angeles and Tokyo need the whole world; at 498 wide that fit's sheet rounds a hair
        // short of the view.
        var (scale, dx, dy) = MapProjection.Fit(
            [MapProjection.Project(34.05, -118.24), MapProjection.Project(35.68, 139.65)], 498, 300);
        Assert.Equal(498 / MapProjection.Width, scale);
        Assert.Equal(0, dx);
        Assert.InRange(dy, 300 - MapProjection.Height * scale, 0);
    }
}
