using System.Buffers;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace GaldaNex.Core;

/// <summary>A decoded video frame, four bytes a pixel with rows packed.</summary>
public sealed class Frame(int width, int height)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    /// <summary>
    /// Rows are packed: a 1280x720 frame has a 5120-byte stride and 3,686,400 bytes.
    /// </summary>
    public int Stride { get; } = width * 4;
    public byte[] Pixels { get; } = new byte[width * 4 * height];
}

/// <summary>
/// Hands decoded frames to the renderer without either stalling the other.
///
/// The decoder writes into a buffer of its own and then publishes, never blocking:
/// a newer frame simply replaces the one on offer.
///
/// Three buffers, because while the renderer holds one and another is on offer
/// there must still be somewhere to write.
/// </summary>
public sealed class FrameBox
{
    private readonly object _lock = new();
    private readonly Frame?[] _buffers = new Frame?[3];
    private int _latest = -1;
    private int _inUse = -1;
    private int _writing = -1;

    /// <summary>Advances on every new frame, so the renderer knows there is one to draw.</summary>
    public long Sequence { get; private set; }

    /// <summary>Width over height of the frame on offer, 0 when there isn't one.</summary>
    public float Aspect
    {
        get
        {
            lock (_lock)
            {
                var frame = _latest >= 0 ? _buffers[_latest] : null;
                // Math.Max keeps a zero-height frame from dividing by zero.
                return frame is null ? 0 : frame.Width / (float)Math.Max(frame.Height, 1);
            }
        }
    }

    /// <summary>
    /// The buffer to decode into this time: never the one the renderer holds,
    /// and never the one just published, which may yet go out.
    /// </summary>
    public Frame BeginWrite(int width, int height)
    {
        lock (_lock)
        {
            int index = 0;
            while (index == _latest || index == _inUse) index++;
            var frame = _buffers[index];
            // A size change replaces the buffer. A Frame a caller still holds from before is not
            // reused.
            if (frame is null || frame.Width != width || frame.Height != height)
                _buffers[index] = frame = new Frame(width, height);
            _writing = index;
            return frame;
        }
    }

    public void Publish()
    {
        lock (_lock)
        {
            // Publishing without a write in progress, or publishing twice, does nothing.
            if (_writing < 0) return;
            // The frame previously on offer becomes writable again unless the renderer holds it.
            _latest = _writing;
            _writing = -1;
            Sequence++;
        }
    }

    /// <summary>The newest frame, held until <see cref="Release"/>; null before the first.</summary>
    public Frame? Acquire()
    {
        lock (_lock)
        {
            if (_latest < 0) return null;
            // Only one frame is held at a time. Acquiring again without a new publish returns the
            // same frame, so Sequence is what shows whether it is new.
            _inUse = _latest;
            return _buffers[_inUse];
        }
    }

    public void Release()
    {
        lock (_lock) _inUse = -1;
    }

    public void Clear()
    {
        lock (_lock)
        {
            // The renderer's held frame is left alone. Aspect reads 0 afterwards, and bumping
            // Sequence prompts a redraw.
            _latest = -1;
            Sequence++;
        }
    }
}

/// <summary>
/// Downscaling decoded frames by whole halvings.
/// </summary>
public static class FrameScaler
{
    /// <summary>Halvings needed to bring <paramref name="width"/> to at most <paramref name="maxWidth"/>.</summary>
    public static int HalvingsFor(int width, int maxWidth)
    {
        int halvings = 0;
        while (width >> halvings > maxWidth && (width >> halvings + 1) >= 2) halvings++;
        return halvings;
    }

    /// <summary>Each destination pixel is the mean of the 2x2 block above it.</summary>
    public static unsafe void Halve(Frame src, Frame dst)
    {
        // An odd last row or column is dropped: 1281x721 halves to 640x360.
        if (dst.Width != src.Width / 2 || dst.Height != src.Height / 2)
            throw new ArgumentException("Destination must be half the source size.");
        fixed (byte* srcBase = src.Pixels)
        fixed (byte* dstBase = dst.Pixels)
        {
            for (int y = 0; y < dst.Height; y++)
            {
                var top = srcBase + 2 * y * src.Stride;
                var bottom = top + src.Stride;
                var row = dstBase + y * dst.Stride;
                for (int x = 0; x < dst.Width; x++)
                {
                    // Eight bytes span the two source pixels side by side.
                    var a = top + 8 * x;
                    var c = bottom + 8 * x;
                    // Adding 2 rounds the mean to nearest: 10, 11, 11, 11 gives (43 + 2) >> 2 =
                    // 11.
                    row[0] = (byte)((a[0] + a[4] + c[0] + c[4] + 2) >> 2);
                    row[1] = (byte)((a[1] + a[5] + c[1] + c[5] + 2) >> 2);
                    row[2] = (byte)((a[2] + a[6] + c[2] + c[6] + 2) >> 2);
                    row[3] = (byte)((a[3] + a[7] + c[3] + c[7] + 2) >> 2);
                    row += 4;
                }
            }
        }
    }
}
/// <summary>
/// Draws camera frames and other sources onto a 1280x720 canvas, optionally
/// with the background blurred.
/// </summary>
public sealed class Compositor : IDisposable
{
    public static readonly SKColor Ink = new(0x13, 0x21, 0x1C);

    private static readonly SKSize Canvas = OverlayLayout.OutputSize;
    private static readonly SKSamplingOptions Smooth =
        new(SKFilterMode.Linear, SKMipmapMode.None);
    private static readonly SKSamplingOptions Downscale =
        new(SKFilterMode.Linear, SKMipmapMode.Linear);

    private readonly SKSurface _surface;
    private readonly BackgroundBlur _blur;

    /// <summary>
    /// A <see cref="BackgroundBlur"/> may be handed in rather than built here.
    /// </summary>
    public Compositor(BackgroundBlur? blur = null)
    {
        _surface = SKSurface.Create(new SKImageInfo(1280, 720,
            SKColorType.Bgra8888, SKAlphaType.Premul));
        // The blur, whether handed in or built here, is disposed with the compositor.
        _blur = blur ?? new BackgroundBlur();
    }

    public string? BlurProblem => _blur.Problem;

    /// <summary>Width of the white surround of a floating source, in canvas pixels.</summary>
    private const float Border = 3;

    /// <summary>
    /// Draws the latest camera, screen and shared-window frames into
    /// <paramref name="output"/> (1280x720, BGRA) by the settings. A source
    /// with no frame yet is left out.
    /// </summary>
    public void Draw(OverlaySettings settings, FrameBox camera, FrameBox screen,
        IEnumerable<(SharedWindow Window, FrameBox Frames)> windows, Frame output)
    {
        var canvas = _surface.Canvas;
        canvas.Clear(Ink);
        bool baseIsCamera = settings.Mode.BaseIsCamera();
        // The camera is only worth wrapping (and blurring) when it is drawn at all.
        var cameraFrame = baseIsCamera || settings.ShowsOverlay ? camera.Acquire() : null;
        var screenFrame = !baseIsCamera || settings.ShowsOverlay ? screen.Acquire() : null;
        SKImage? cameraImage = null, blurred = null, screenImage = null;
        try
        {
            if (cameraFrame is not null)
            {
                cameraImage = Wrap(cameraFrame);
                blurred = settings.BlurCameraBackground ? _blur.Apply(cameraImage) : cameraImage;
            }
            if (screenFrame is not null) screenImage = Wrap(screenFrame);

            var full = SKRect.Create(Canvas);
            if (baseIsCamera && blurred is not null)
                DrawFill(canvas, blurred, full, settings.MirrorCamera, Smooth);
            else if (!baseIsCamera && screenImage is not null)
                DrawFit(canvas, screenImage, full, settings.MirrorScreen, Downscale);

            var overlay = baseIsCamera ? screenImage : blurred;
            if (settings.ShowsOverlay && overlay is not null)
                DrawFloating(canvas, overlay, OverlayLayout.OverlayRect(settings, Canvas),
                    OverlayLayout.ShapeFor(settings, Canvas).CornerRadius, Border,
                    baseIsCamera ? settings.MirrorScreen : settings.MirrorCamera,
                    baseIsCamera ? Downscale : Smooth);
        }
        finally
        {
            // The blur may hand back the very image it got.
            if (!ReferenceEquals(blurred, cameraImage)) blurred?.Dispose();
            cameraImage?.Dispose();
            screenImage?.Dispose();
            if (cameraFrame is not null) camera.Release();
            if (screenFrame is not null) screen.Release();
        }

        // In list order, so the last drawn is on top.
        if (settings.ShowsSharedWindows)
            foreach (var (window, frames) in windows)
            {
                var frame = frames.Acquire();
                if (frame is null) continue;
                try
                {
                    using var image = Wrap(frame);
                    DrawFloating(canvas, image, OverlayLayout.RectFor(window, Canvas),
                        OverlayLayout.SharedWindowCornerRadiusFraction * Canvas.Width, Border,
                        window.Mirrored, Downscale);
                }
                finally { frames.Release(); }
            }

        var info = new SKImageInfo(output.Width, output.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var pinned = GCHandle.Alloc(output.Pixels, GCHandleType.Pinned);
        try { _surface.ReadPixels(info, pinned.AddrOfPinnedObject(), output.Stride, 0, 0); }
        finally { pinned.Free(); }
    }

    /// <summary>
    /// A source floating above the canvas: a shadow, a white surround,
    /// and the frame itself rounded.
    /// </summary>
    private static void DrawFloating(
        SKCanvas canvas, SKImage source, SKRect rect, float radius, float border,
        bool mirror, SKSamplingOptions sampling)
    {
        using (var shadow = new SKPaint
        {
            Color = new SKColor(0, 0, 0, 89),
            IsAntialias = true,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 10),
        })
        {
            var outer = rect;
            outer.Offset(0, 6); // shifted down so it reads as a drop shadow
            // The shadow grows 4 on each side, so its corners grow by 4 to stay concentric.
            outer.Inflate(4, 4);
            canvas.DrawRoundRect(outer, radius + 4, radius + 4, shadow);
        }

        using (var paint = new SKPaint { Color = SKColors.White, IsAntialias = true })
        {
            var outlineRect = rect;
            outlineRect.Inflate(border, border);
            // Never round past a full ellipse.
            float outerRadius = Math.Min(radius + border,
                Math.Min(outlineRect.Width, outlineRect.Height) / 2);
            canvas.DrawRoundRect(outlineRect, outerRadius, outerRadius, paint);
        }

        canvas.Save();
        // Clamped only as far as the rect's own size, never past it.
        float inset = Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2);
        using (var clip = new SKRoundRect(rect, inset, inset))
            canvas.ClipRoundRect(clip, SKClipOperation.Intersect, true);
        DrawFill(canvas, source, rect, mirror, sampling);
        canvas.Restore();
    }

    private static void DrawFill(SKCanvas canvas, SKImage image, SKRect rect,
        bool mirror, SKSamplingOptions sampling)
    {
        // The larger scale covers the rect and the clip crops the overflow. A 1280x720 frame in a
        // 400x400 spot scales by 0.556 to 711x400.
        float scale = Math.Max(rect.Width / image.Width, rect.Height / image.Height);
        canvas.Save();
        canvas.ClipRect(rect);
        Place(canvas, image, scale, rect, mirror, sampling);
        canvas.Restore();
    }

    private static void DrawFit(SKCanvas canvas, SKImage image, SKRect rect,
        bool mirror, SKSamplingOptions sampling)
    {
        // The smaller scale fits the whole image and leaves bars, so no clip is needed.
        float scale = Math.Min(rect.Width / image.Width, rect.Height / image.Height);
        Place(canvas, image, scale, rect, mirror, sampling);
    }

    private static void Place(SKCanvas canvas, SKImage image, float scale, SKRect rect,
        bool mirror, SKSamplingOptions sampling)
    {
        float width = image.Width * scale;
        float height = image.Height * scale;
        var destination = SKRect.Create(rect.MidX - width / 2, rect.MidY - height / 2, width, height);
        if (mirror)
        {
            // Reflected about the spot's centre.
            canvas.Save();
            // Because destination is centred on the rect, flipping about its centre leaves the
            // image in the same spot.
            canvas.Scale(-1, 1, rect.MidX, rect.MidY);
            canvas.DrawImage(image, destination, sampling);
            canvas.Restore();
            return;
        }
        canvas.DrawImage(image, destination, sampling);
    }

    public void Dispose()
    {
        _surface.Dispose();
        _blur.Dispose();
    }

    /// <summary>
    /// Wraps the frame's pixels without copying them; they stay pinned until
    /// the image is released.
    /// </summary>
    private static SKImage Wrap(Frame frame)
    {
        var info = new SKImageInfo(frame.Width, frame.Height,
            SKColorType.Bgra8888, SKAlphaType.Unpremul);
        // The image reads these bytes directly, so the frame must not be rewritten, for instance
        // by FrameBox handing it back to the decoder, until the image is disposed.
        var pinned = GCHandle.Alloc(frame.Pixels, GCHandleType.Pinned);
        using var pixmap = new SKPixmap(info, pinned.AddrOfPinnedObject(), frame.Stride);
        // Skia calls this release proc when it lets go of the pixels, which unpins the array.
        return SKImage.FromPixels(pixmap, static (_, ctx) => ((GCHandle)ctx).Free(), pinned);
    }
}
