using System.Collections.Generic;
using System.Linq;
using static System.Math;

namespace DORTEVO.Core.ViewModels;

public static class MapProjection
{
    public const double Width = 2136, Height = 1408;

    // The pin sheet's geometry: the origin as a fraction of the sheet, and the latitudes at its edges,
    // with the vertical scale measured in Mercator units between the sheet's labelled latitudes.
    const double ZeroX = 0.4981273408, ZeroY = 0.6960227273;
    const double LatMin = -58.55, LatMax = 83.62;

    public static (double X, double Y) Project(double lat, double lon)
    {
        static double Mercator(double l) => Log(Tan(PI / 4 + l * PI / 360));
        // Clamping keeps the Mercator log finite near the poles and keeps y within the sheet's
        // height.
        lat = Clamp(lat, LatMin, LatMax);
        // North and south are scaled separately, so LatMax lands on y 0, the equator on ZeroY and
        // LatMin on the bottom edge.
        double y = lat > 0 ? ZeroY * (1 - Mercator(lat) / Mercator(LatMax))
                 : lat < 0 ? ZeroY + (1 - ZeroY) * (Mercator(lat) / Mercator(LatMin))
                 : ZeroY;
        double x = lon > 0 ? ZeroX + (1 - ZeroX) * lon / 180
                 : lon < 0 ? ZeroX - ZeroX * (lon / -180)
                 : ZeroX;
        return (x * Width, y * Height);
    }

    // What view transform `fit` wants to show the points: zoom held between a whole-world fit and
    // six times that, so the n=1-2 case still leaves the rest of the world around it.
    public static (double Scale, double Dx, double Dy) Fit(IReadOnlyList<(double X, double Y)> points, double viewW, double viewH)
    {
        // Max makes the sheet cover the view on both axes, so Width*scale and Height*scale fall
        // short of it by no more than rounding.
        double world = Max(viewW / Width, viewH / Height);
        if (points.Count == 0) return (world, (viewW - Width * world) / 2, (viewH - Height * world) / 2);

        double minX = points.Min(p => p.X), maxX = points.Max(p => p.X);
        double minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
        // A 60-pixel floor stops a single point, or points in a line, from dividing by zero.
        double spanX = Max(maxX - minX, 60), spanY = Max(maxY - minY, 60);
        double scale = Clamp(Min(viewW * 0.50 / spanX, viewH * 0.45 / spanY), world, world * 6);
        double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
        double dx = viewW / 2 - cx * scale;
        // Sit the cluster above centre.
        double dy = viewH * 0.42 - cy * scale;

        // Never allow white space past an edge of the sheet. At a whole-world fit the division
        // above can round the sheet a hair short of the view, so the lower bound is held at 0.
        dx = Clamp(dx, Min(viewW - Width * scale, 0), 0);
        dy = Clamp(dy, Min(viewH - Height * scale, 0), 0);
        return (scale, dx, dy);
    }
}
