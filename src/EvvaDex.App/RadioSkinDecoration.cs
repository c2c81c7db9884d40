/*
 * Draws a vector-only panel decoration in OnRender, with Kind choosing the drawing:
 * "classic-tuner" draws an FM-style dial with ticks and a pointer, "tape-deck" draws a cassette
 * with two reels, and any other value draws a lavender bar waveform. Kind is registered with
 * AffectsRender, so changing it redraws the element. All geometry is scaled from ActualWidth and
 * ActualHeight and clipped to the render size.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace EvvaDex.App;

/// <summary>Resolution-independent panel decorations; no bitmap artwork.</summary>
public sealed class RadioSkinDecoration : FrameworkElement
{
    /// <summary>
    /// The default "studio" matches neither named branch, so it draws the waveform.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(string), typeof(RadioSkinDecoration),
            new FrameworkPropertyMetadata("studio", FrameworkPropertyMetadataOptions.AffectsRender));

    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Sizes under 10 units in either direction draw nothing.
        if (ActualWidth < 10 || ActualHeight < 10) return;
        // This clip is popped once at the end of OnRender; every push inside the branches must be
        // popped before that.
        dc.PushClip(new RectangleGeometry(new Rect(RenderSize)));
        var width = ActualWidth;
        var height = ActualHeight;
        var amber = new SolidColorBrush(Color.FromRgb(242, 188, 107));
        var lavender = new SolidColorBrush(Color.FromRgb(174, 130, 230));
        if (Kind == "classic-tuner")
        {
            dc.DrawRoundedRectangle(new LinearGradientBrush(Color.FromRgb(35, 29, 21), Colors.Black, 90),
                new Pen(amber, 0.7), new Rect(1, 1, width - 2, height - 2), 3, 3);
            var minMhz = 88.0;
            var maxMhz = 108.0;
            var left = 24.0;
            var right = width - 24.0;
            // Draws 101 ticks (i from 0 to 100) between 24-unit margins. Every tenth tick is
            // major, 18 units long and labelled, so the dial gets 11 labels; every fifth is 11
            // units, the rest 6.
            for (var i = 0; i <= 100; i++)
            {
                var x = left + (right - left) * i / 100.0;
                var major = i % 10 == 0;
                dc.DrawLine(new Pen(amber, major ? 1.5 : 0.7), new Point(x, height - 19), new Point(x, height - (major ? 37 : i % 5 == 0 ? 30 : 25)));
                if (major)
                {
                    // Maps the tick position onto 88–108, e.g. i = 50 gives 88 + 20 × 0.5 = 98.
                    var mhz = minMhz + (maxMhz - minMhz) * i / 100.0;
                    var text = new FormattedText(mhz.ToString("0"), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"), 11, amber, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    dc.DrawText(text, new Point(x - 7, 9));
                }
            }
            // Pointer glow at a deterministic visual setting; no playback side effects.
            dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(40, 255, 195, 112)), 12), new Point(width * .53, 5), new Point(width * .53, height - 15));
            // Solid pointer drawn over the wider translucent glow at 53% of the width.
            dc.DrawLine(new Pen(amber, 2), new Point(width * .53, 5), new Point(width * .53, height - 15));
            DrawText("DECORATIVE DIAL · INTERNET RADIO", 24, height - 16, 9, new SolidColorBrush(Color.FromRgb(197, 173, 139)));
        }
        else if (Kind == "tape-deck")
        {
            dc.DrawRoundedRectangle(new LinearGradientBrush(Color.FromRgb(50, 47, 43), Color.FromRgb(18, 17, 16), 0),
                new Pen(new SolidColorBrush(Color.FromRgb(110, 100, 84)), 1), new Rect(1, 1, width - 2, height - 2), 4, 4);
            // Faint horizontal lines every 4 units give the body a brushed texture.
            for (double y = 4; y < height; y += 4)
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(10, 255, 255, 255)), .5), new Point(3, y), new Point(width - 3, y));
            dc.DrawRoundedRectangle(new LinearGradientBrush(Color.FromRgb(17, 16, 13), Colors.Black, 90),
                new Pen(new SolidColorBrush(Color.FromRgb(83, 72, 56)), 2), new Rect(12, 16, width - 24, height - 32), 8, 8);
            // The reel radius is limited by both dimensions, e.g. 300×100 gives min(31, 57) = 31.
            var radius = Math.Min(height * .31, width * .19);
            foreach (var cx in new[] { width * .23, width * .77 })
            {
                var c = new Point(cx, height * .5);
                dc.DrawEllipse(new RadialGradientBrush(Color.FromRgb(105, 83, 49), Color.FromRgb(23, 21, 18)), new Pen(new SolidColorBrush(Color.FromRgb(148, 117, 74)), 1), c, radius, radius);
                dc.DrawEllipse(Brushes.Black, new Pen(new SolidColorBrush(Color.FromRgb(77, 64, 47)), 2), c, radius * .64, radius * .64);
                for (var i = 0; i < 6; i++)
                {
                    // Each of the six spokes is rotated 60° further about the reel centre; popping
                    // after each keeps the rotations from adding up.
                    dc.PushTransform(new RotateTransform(i * 60, cx, height * .5));
                    dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(98, 90, 76)), null, new Rect(cx - 3, height * .5 - radius * .5, 6, radius * .28));
                    dc.Pop();
                }
                dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(45, 41, 36)), new Pen(amber, 1), c, radius * .2, radius * .2);
            }
            // Tape line at 80% of the height, joining the two reel centres.
            dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(95, 61, 32)), 3), new Point(width * .23, height * .8), new Point(width * .77, height * .8));
            DrawText("EVVADEX", width * .5 - 32, height * .34, 11, amber);
            DrawText("RADIO DECK", width * .5 - 31, height * .52, 9, lavender);
            // One screw in each of the four corners.
            foreach (var x in new[] { 6.0, width - 6 })
                foreach (var y in new[] { 7.0, height - 7 })
                    dc.DrawEllipse(Brushes.Black, new Pen(Brushes.DimGray, .5), new Point(x, y), 2, 2);
        }
        else
        {
            // Draws 48 bars whose heights follow a sine, ranging from 5 to 5 + 0.6 × height and
            // centred vertically; i = 0 gives 5 + 0.3 × height. Bar width is a hundredth of the
            // inner width, but at least 1.
            for (int i = 0; i < 48; i++)
            {
                var x = 8 + (width - 16) * i / 48.0;
                var h = 5 + (Math.Sin(i * 0.48) + 1) * height * .3;
                dc.DrawRoundedRectangle(lavender, null, new Rect(x, (height - h) / 2, Math.Max(1, (width - 16) / 100.0), h), 1, 1);
            }
        }
        dc.Pop();

        // Local helper that captures dc and uses the same font and DPI scaling as the dial labels.
        void DrawText(string text, double x, double y, double size, Brush brush)
        {
            var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(formatted, new Point(x, y));
        }
    }
}
