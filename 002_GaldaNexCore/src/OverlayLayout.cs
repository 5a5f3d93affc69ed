using System.Text.Json.Serialization;
using SkiaSharp;

namespace GaldaNex.Core;

/// <summary>
/// Geometry shared by the preview and the output frame, so the two always
/// match. The output is a standard 1280x720 stream. The overlay's widths and
/// margins are all fractions of the canvas, so they look the same apparent
/// size at any resolution.
/// </summary>
public static class OverlayLayout
{
    /// <summary>
    /// Reads the two constants below. Being const, they are fixed at compile time, so declaring
    /// them after this line is fine.
    /// </summary>
    public static readonly SKSize OutputSize = new(OutputWidth, OutputHeight);

    public const int OutputWidth = 1280, OutputHeight = 720;

    /// <summary>
    /// Margin is taken from the canvas width on both axes: 1280 * 0.025 = 32 px, leaving a usable
    /// 1216x656 area on the output frame.
    /// </summary>
    public const float MarginFraction = 0.025f;
    public const float MinWidthFraction = 0.12f;
    public const float MaxWidthFraction = 0.75f;

    // Corner radius for shared-window thumbnails, as a fraction of the canvas
    // *width*, so it's the same apparent size at any resolution.
    public const float SharedWindowCornerRadiusFraction = 0.008f;

    public readonly record struct Shape(SKSize Size, float CornerRadius);

    /// <summary>
    /// The overlay's fitted rectangle and corner radius at its current size,
    /// position and shape, on the given canvas.
    /// </summary>
    public static Shape ShapeFor(OverlaySettings settings, SKSize canvas)
    {
        // Sizes first and shrinks second, so the shape's own proportions survive the fit.
        var shape = UnclampedShape(settings, canvas);
        var margin = canvas.Width * MarginFraction;
        // Shrink the shape when it would overflow the canvas at the user's
        // requested size; a circle's radius follows its new diameter.
        var scale = Math.Min(1f, Math.Min(
            (canvas.Width - 2 * margin) / shape.Size.Width,
            (canvas.Height - 2 * margin) / shape.Size.Height));
        // Returns the shape untouched when it already fits, so its corner radius is exactly the
        // unclamped one.
        if (scale >= 1f) return shape;
        var size = new SKSize(shape.Size.Width * scale, shape.Size.Height * scale);
        // Only the circle's radius is recomputed after shrinking. The other shapes keep their
        // canvas-based radius, which does not depend on the overlay's size.
        var cornerRadius = settings.Shape == OverlayShape.Circle
            ? size.Width / 2f
            : shape.CornerRadius;
        return new Shape(size, cornerRadius);
    }

    private static Shape UnclampedShape(OverlaySettings settings, SKSize canvas)
    {
        // Every shape starts from this width. Square and Circle use 62% of it, and Rounded Rect
        // uses 0.6 of it by 0.8 of it. At Medium on 1280 wide that is 432, giving a 259.2 x 345.6
        // portrait shape.
        var width = canvas.Width * settings.WidthFraction;
        return settings.Shape switch
        {
            OverlayShape.Wide => new Shape(new SKSize(width, width * 9f / 16f), canvas.Width * 0.0175f),
            OverlayShape.Square => new Shape(new SKSize(width * 0.62f, width * 0.62f), canvas.Width * 0.0225f),
            // Fully rounded: the corner radius is half the diameter.
            OverlayShape.Circle => new Shape(new SKSize(width * 0.62f, width * 0.62f), width * 0.62f / 2f),
            // Rounded Rect: a 3:4 portrait rectangle.
            _ => new Shape(new SKSize(width * 0.8f * MaxWidthFraction, width * 0.8f), canvas.Width * 0.0225f),
        };
    }

    /// <summary>
    /// The overlay rect at its current size and position on the given canvas
    /// -- the single place this geometry is computed, used for both drawing
    /// and hit-testing.
    /// </summary>
    public static SKRect OverlayRect(OverlaySettings settings, SKSize canvas) =>
        Rect(ShapeFor(settings, canvas).Size, settings.PositionX, settings.PositionY, canvas);

    /// <summary>
    /// The new 0..1 x,y position for an overlay whose top-left corner ought to
    /// be at <paramref name="topLeft"/> on the given canvas -- the inverse of
    /// <see cref="OverlayRect"/>'s placement. Clamped so the overlay always
    /// stays fully on-canvas (a drag can try to move it past the edge, but it
    /// just stops there instead of going off-screen).
    /// </summary>
    public static (float X, float Y) Position(SKPoint topLeft, OverlaySettings settings, SKSize canvas) =>
        Position(topLeft, ShapeFor(settings, canvas).Size, canvas);

    /// <summary>
    /// The size a shared window's thumbnail is actually drawn at on the given
    /// canvas -- its width at <see cref="SharedWindow.WidthFraction"/> (like
    /// everything else on the canvas, independent of the main overlay) by its
    /// own aspect ratio, with the same whole-thing shrink as
    /// <see cref="ShapeFor"/> if it would overflow at the user's requested
    /// size, so a big window is never misaligned with its own hit-test.
    /// </summary>
    public static SKSize SizeFor(SharedWindow window, SKSize canvas)
    {
        // The aspect is floored at 0.1, so a zero or negative aspect gives at most ten times the
        // width in height rather than an infinite or negative height.
        var width = canvas.Width * window.WidthFraction;
        // Fitted then shrinks the thumbnail into the margins exactly as ShapeFor does for the
        // overlay.
        return Fitted(new SKSize(width, width / Math.Max(window.Aspect, 0.1f)), canvas);
    }

    /// <summary>
    /// A shared window's thumbnail at its current size and position -- the
    /// <see cref="OverlayRect"/> equivalent, used for both drawing and
    /// hit-testing.
    /// </summary>
    public static SKRect RectFor(SharedWindow window, SKSize canvas) =>
        Rect(SizeFor(window, canvas), window.PositionX, window.PositionY, canvas);

    /// <summary>
    /// The <see cref="Position"/> inverse for a shared window -- the new 0..1
    /// position for a thumbnail whose top-left corner ought to be at
    /// <paramref name="topLeft"/>, clamped to stay fully on-canvas.
    /// </summary>
    public static (float X, float Y) Position(SKPoint topLeft, SharedWindow window, SKSize canvas) =>
        Position(topLeft, SizeFor(window, canvas), canvas);

    /// <summary>
    /// Scales both sides by one factor, never above 1, so the aspect ratio is kept. Each side is
    /// floored at 1 so a zero-sized input cannot divide by zero. Example: 960 x 768 on 1280x720
    /// scales by 656 / 768, about 0.854.
    /// </summary>
    public static SKSize Fitted(SKSize s, SKSize canvas)
    {
        var margin = canvas.Width * MarginFraction;
        var scale = Math.Min(1f, Math.Min(
            (canvas.Width - 2 * margin) / Math.Max(s.Width, 1f),
            (canvas.Height - 2 * margin) / Math.Max(s.Height, 1f)));
        return new SKSize(s.Width * scale, s.Height * scale);
    }

    /// <summary>
    /// fx and fy spread the rect across the free span inside the margins. At 0 it touches one
    /// margin and at 1 the other. Example: 432 wide at fx 0.5 gives x = 32 + 0.5 * (1216 - 432) =
    /// 424. When there is no free span, the rect sits at the margin.
    /// </summary>
    public static SKRect Rect(SKSize s, float fx, float fy, SKSize canvas)
    {
        var margin = canvas.Width * MarginFraction;
        var x = margin + fx * Math.Max(0, canvas.Width - 2 * margin - s.Width);
        var y = margin + fy * Math.Max(0, canvas.Height - 2 * margin - s.Height);
        return SKRect.Create(x, y, s.Width, s.Height);
    }

    /// <summary>
    /// Inverse of Rect. The span is floored at 1 so a rect that fills the usable area cannot divide
    /// by zero. The result is clamped to 0..1, which keeps a drag from pushing the item off-canvas.
    /// </summary>
    public static (float X, float Y) Position(SKPoint p, SKSize s, SKSize canvas)
    {
        var margin = canvas.Width * MarginFraction;
        var usableW = Math.Max(1, canvas.Width - 2 * margin - s.Width);
        var usableH = Math.Max(1, canvas.Height - 2 * margin - s.Height);
        return (Math.Clamp((p.X - margin) / usableW, 0f, 1f),
                Math.Clamp((p.Y - margin) / usableH, 0f, 1f));
    }
}
