/*
 * Animates a one-shot burst over its parent: two rings that grow and fade around the canvas
 * centre, and sparks that fly outward on a flattened ellipse while spinning and fading. Play
 * stamps a start time and hooks the per-frame render event. OnFrame works out progress from the
 * elapsed time, eases it, repositions everything, and unhooks once progress reaches 1. Calling
 * Play mid-animation only resets the start time, so the handler is never attached twice.
 */
namespace MelneVia;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

/// <summary>The Cast button's spell burst: two expanding green rings plus sparkles
/// radiating outward and fading, over ~0.9s on CompositionTarget.Rendering.</summary>
public sealed class SpellFlare : Canvas
{
    private const int Sparks = 14;
    /// <summary>
    /// Seconds per burst; OnFrame also uses it as the first ring's vertical growth, so changing it
    /// reshapes that ring too.
    /// </summary>
    private const double Duration = 0.9;
    private readonly List<Ellipse> _rings = new();
    private readonly List<TextBlock> _sparks = new();
    private DateTime _start;
    private bool _playing;

    public SpellFlare()
    {
        // Lets clicks pass through to the button underneath.
        IsHitTestVisible = false;
        ClipToBounds = false;
        Effect = new DropShadowEffect { Color = Color.FromRgb(220, 237, 89), BlurRadius = 16, ShadowDepth = 0, Opacity = 0.9 };
        var lime = new SolidColorBrush(Color.FromRgb(220, 237, 89));
        var paper = new SolidColorBrush(Color.FromRgb(246, 243, 236));

        for (var i = 0; i < 2; i++)
        {
            var ring = new Ellipse { Stroke = lime, StrokeThickness = i == 0 ? 2.5 : 1.5, Opacity = 0 };
            _rings.Add(ring);
            Children.Add(ring);
        }
        for (var i = 0; i < Sparks; i++)
        {
            // Every third spark (5 of the 14) is a larger glyph that travels farther.
            var isBig = i % 3 == 0;
            var spark = new TextBlock
            {
                Text = isBig ? "✦" : "★", // ✦ ★
                FontSize = isBig ? 13 : 7, FontWeight = FontWeights.Bold,
                Foreground = i % 4 == 0 ? paper : lime, Opacity = 0,
                RenderTransformOrigin = new Point(0.5, 0.5),
            };
            _sparks.Add(spark);
            Children.Add(spark);
        }
    }

    public void Play()
    {
        _start = DateTime.UtcNow;
        if (_playing) return; // already animating — the new timestamp restarts it
        _playing = true;
        CompositionTarget.Rendering += OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        // Progress clamps at 1; for example, 0.45 s elapsed gives t = 0.5.
        var t = Math.Min(1, (DateTime.UtcNow - _start).TotalSeconds / Duration);
        // Cubic ease-out: t = 0.5 gives 0.875, so motion is fast early and slows toward the end.
        var eased = 1 - Math.Pow(1 - t, 3);
        var width = ActualWidth;
        var height = ActualHeight;
        var cx = width / 2;
        var cy = height / 2;

        for (var i = 0; i < _rings.Count; i++)
        {
            var ring = _rings[i];
            var scaleX = 1 + eased * (0.25 + 0.2 * i);
            // At full progress ring 0 reaches 1.25× width and 1.9× height, and ring 1 reaches
            // 1.45× and 2.5×.
            var scaleY = 1 + eased * (Duration + 0.6 * i);
            var w = width * scaleX;
            var h = height * scaleY;
            ring.Width = w;
            ring.Height = h;
            Canvas.SetLeft(ring, cx - w / 2);
            Canvas.SetTop(ring, cy - h / 2);
            ring.Opacity = (1 - eased) * (i == 0 ? 0.9 : 0.6);
        }
        for (var i = 0; i < _sparks.Count; i++)
        {
            var spark = _sparks[i];
            var angle = i / (double)Sparks * 2 * Math.PI + (i % 2 == 0 ? 0 : 0.2);
            var isBig = i % 3 == 0;
            var dist = (isBig ? 130 : 105) * eased;
            // Measuring yields the glyph's size so it can be centred on its point along the path.
            spark.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var size = spark.DesiredSize;
            Canvas.SetLeft(spark, cx + Math.Cos(angle) * dist - size.Width / 2);
            // The 0.45 factor squeezes the vertical spread into an ellipse.
            Canvas.SetTop(spark, cy + Math.Sin(angle) * dist * 0.45 - size.Height / 2);
            spark.RenderTransform = new RotateTransform(eased * 220);
            spark.Opacity = 1 - eased;
        }
        // The final frame leaves every ring and spark at opacity 0; clearing _playing lets the
        // next Play subscribe again.
        if (t >= 1)
        {
            CompositionTarget.Rendering -= OnFrame;
            _playing = false;
        }
    }
}
