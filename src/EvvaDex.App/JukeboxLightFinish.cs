/*
 * Builds a frozen vertical gradient brush in the absolute coordinates of the given bounds. It
 * fades from transparent at the top, through alpha 70, to the full color at mid-height, and back
 * out to transparent at the bottom.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace EvvaDex.App;

/// <summary>
/// Shared glass finish for jukebox light source canvases.
/// </summary>
public static class JukeboxLightFinish
{
    public static LinearGradientBrush CreateTrail(Color color, Rect bounds)
    {
        var brush = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(bounds.Left, bounds.Top),
            EndPoint = new Point(bounds.Left, bounds.Top + Math.Max(1, bounds.Height))
        };

        brush.GradientStops = new GradientStopCollection
        {
            new(Color.FromArgb(0, color.R, color.G, color.B), 0.0),
            new(Color.FromArgb(70, color.R, color.G, color.B), 0.18),
            new(color, 0.50),
            new(Color.FromArgb(70, color.R, color.G, color.B), 0.82),
            new(Color.FromArgb(0, color.R, color.G, color.B), 1.0)
        };

        // Freezing makes the brush unchangeable, so it can be shared or used off the UI thread.
        brush.Freeze();
        return brush;
    }
}
