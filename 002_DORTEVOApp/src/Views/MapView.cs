/*
 * Renders a map control. Land outlines are loaded once from a bundled asset. Each pin is projected
 * with MapProjection.Project, and MapProjection.Fit turns those positions into one scale and
 * offset shared by the land, the route arcs and the pin markers. Brushes come from theme
 * resources, with a fallback colour when a key is missing. Changing Pins, IsProtected or the theme
 * variant triggers a redraw.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using DORTEVO.Core.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DORTEVO.App.Views;

// The map pane, fed by the view model, which holds no Avalonia types. The land
// is the bundled map.paths (one raw path per line), opened lazily and cached for
// the life of the process; the pins and the route go through MapProjection.Fit.
public sealed class MapView : Control
{
    public static readonly StyledProperty<IReadOnlyList<MapPin>?> PinsProperty =
        AvaloniaProperty.Register<MapView, IReadOnlyList<MapPin>?>(nameof(Pins));

    public static readonly StyledProperty<bool> IsProtectedProperty =
        AvaloniaProperty.Register<MapView, bool>(nameof(IsProtected));

    /// <summary>
    /// Static and lazy, so LoadLand runs once, on the first Render of any instance, and every
    /// MapView shares the result.
    /// </summary>
    private static readonly Lazy<Geometry[]> Land = new(LoadLand);

    static MapView()
    {
        // Setting either property invalidates the visual, so Render runs again.
        AffectsRender<MapView>(PinsProperty, IsProtectedProperty);
    }

    public MapView()
    {
        // Brushes are looked up by ActualThemeVariant during Render, so a theme switch needs a
        // redraw to pick up the new colours.
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
    }

    public IReadOnlyList<MapPin>? Pins
    {
        get => GetValue(PinsProperty);
        set => SetValue(PinsProperty, value);
    }

    public bool IsProtected
    {
        get => GetValue(IsProtectedProperty);
        set => SetValue(IsProtectedProperty, value);
    }

    public override void Render(DrawingContext dc)
    {
        var width = Bounds.Width;
        var height = Bounds.Height;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        using var clip = dc.PushClip(new Rect(0, 0, width, height));
        // A null Pins draws the land with no route or markers. positions stays index-aligned with
        // pins, which the marker loop relies on when it reads pins[i].
        var pins = Pins ?? Array.Empty<MapPin>();
        var positions = pins
            .Select(p => MapProjection.Project(p.Latitude, p.Longitude))
            .ToList();

        // A projected point (x, y) ends up on screen at (ox + x*scale, oy + y*scale), the same
        // mapping the land transform applies.
        var (scale, ox, oy) = MapProjection.Fit(positions, width, height);

        // The land: filled paths with a 1px outline of the same brush.
        var land = Brush(IsProtected ? "MapLandOn" : "MapLandOff", Colors.LightGray);
        // Scale is applied first, then the translation, which matches the formula used for the
        // route points.
        using (dc.PushTransform(Matrix.CreateScale(scale, scale) *
                                Matrix.CreateTranslation(ox, oy)))
        using (dc.PushClip(new Rect(0, 0, MapProjection.Width, MapProjection.Height)))
        {
            var landPen = new Pen(land, 1.0, lineJoin: PenLineJoin.Round);
            foreach (var path in Land.Value)
            {
                dc.DrawGeometry(land, landPen, path);
            }
        }

        // The route, in screen space so the line and its knots share one curve.
        var points = positions
            .Select(p => new Point(ox + p.X * scale, oy + p.Y * scale))
            .ToList();
        var accentBrush = Brush("AccentBg", Colors.Teal);
        var pen = new Pen(
            IsProtected ? accentBrush : Brush("Fg3", Colors.Gray),
            IsProtected ? 2.5 : 2,
            dashStyle: IsProtected ? null : new DashStyle(new[] { 1.0, 3.0 }, 0),
            lineCap: PenLineCap.Round);

        // One arc per consecutive pair of pins: three pins give two arcs, and zero or one pin
        // gives none.
        for (var i = 1; i < points.Count; i++)
        {
            dc.DrawGeometry(null, pen, Arc(points[i - 1], points[i]));
        }

        for (var i = 0; i < points.Count; i++)
        {
            var pin = pins[i];
            var at = points[i];
            // Only the last pin counts as the exit, and it gets the large halo only when it is a
            // server and IsProtected is true.
            var isExit = i == points.Count - 1;

            // Non-server pins get a small dot. While unprotected, that dot also has a translucent
            // halo of radius 12.
            if (!pin.IsServer)
            {
                if (!IsProtected)
                {
                    dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(50, 245, 158, 11)),
                        null, at, 12, 12);
                }
                dc.DrawEllipse(
                    IsProtected ? Brush("MutedPin", Colors.Gray) : Brush("Warn", Colors.Orange),
                    new Pen(Brushes.White, 2.5),
                    at, 6, 6);
            }
            else if (isExit && IsProtected)
            {
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(46, 9, 209, 188)),
                    null, at, 22, 22);
                dc.DrawEllipse(accentBrush, new Pen(Brushes.White, 3), at, 9, 9);
            }
            else
            {
                dc.DrawEllipse(Brush("View", Colors.White),
                    new Pen(IsProtected ? accentBrush : Brush("Accent", Colors.Teal), 2.5),
                    at, 8, 8);
            }

            // The chip starts 16px right of the marker's centre and is vertically centred on it.
            DrawChip(dc, pin.Label, new Point(at.X + 16, at.Y));
        }
    }

    private void DrawChip(DrawingContext dc, string label, Point left)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return;
        }

        // AppFont is used only if the resource is a FontFamily; otherwise the default family
        // applies.
        var family = this.TryFindResource("AppFont", out var font) && font is FontFamily custom
            ? custom
            : FontFamily.Default;
        var text = new FormattedText(
            label,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(family, weight: FontWeight.Bold),
            13,
            Brush("Fg", Colors.Black));

        // The chip is 24 tall, centred on left.Y, with 10px padding each side. A 50px-wide label
        // gives a 70px chip, and corner radius 12 makes its ends fully round.
        var chip = new Rect(left.X, left.Y - 12, text.Width + 20, 24);
        dc.DrawRectangle(Brush("Chip", Colors.White),
            new Pen(Brush("Sep", Colors.LightGray), 1),
            chip, 12, 12);
        // Centres the text vertically: a 16px-high text sits 4px below the chip top.
        dc.DrawText(text, new Point(chip.X + 10, chip.Y + (24 - text.Height) / 2));
    }

    private static Geometry Arc(Point a, Point b)
    {
        var mid = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        // From a=(0,100) to b=(200,100), mid is (100,100) and the control point is (100,50).
        // Because Y uses |dx|, the curve always bows upward on screen, whichever way it runs.
        var offset = new Point(mid.X + (b.Y - a.Y) * 0.25, mid.Y - Math.Abs(b.X - a.X) * 0.25);

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // The figure is unfilled and left open, so only the stroke is drawn.
            ctx.BeginFigure(a, false);
            ctx.QuadraticBezierTo(offset, b);
            ctx.EndFigure(false);
        }
        return geometry;
    }

    private IBrush Brush(string key, Color fallback)
    {
        // Each miss builds a fresh SolidColorBrush from the fallback colour.
        return this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush
            ? brush
            : new SolidColorBrush(fallback);
    }

    private static Geometry[] LoadLand()
    {
        try
        {
            using var stream = Avalonia.Platform.AssetLoader.Open(
                new Uri("avares://DORTEVO/Resources/map.paths"));
            using var reader = new StreamReader(stream);

            var paths = new List<Geometry>(256);
            // ReadLine returns null at the end of the stream, which ends the loop.
            while (reader.ReadLine() is { } line)
            {
                if (line.Length > 0)
                {
                    // "F1" selects the nonzero fill rule for each path. One malformed line throws
                    // into the catch, which drops every path, not only that line.
                    paths.Add(Geometry.Parse("F1 " + line));
                }
            }
            return paths.ToArray();
        }
        catch
        {
            // A missing asset costs the land, never the pane.
            return Array.Empty<Geometry>();
        }
    }
}
