/*
 * Each test paints solid or patterned source frames into FrameBoxes and runs them through a fresh
 * Compositor into a 1280x720 output. It then samples single pixels to check the layering: the
 * camera as the background, the screen overlay at its layout rect, shared windows above it,
 * mirroring and background blur. Box offers one frame the way a capture source would. Draw builds
 * the Compositor, and At reads a pixel back as RGB. Expected positions come from OverlayLayout, so
 * these tests rely on its rects matching what the Compositor draws.
 */
using SkiaSharp;
using Xunit;

namespace GaldaNex.Core.Tests;

public class CompositorTests
{
    /// <summary>
    /// The layout canvas is 1280x720, as the 32 + 784 + 432 = 1248 arithmetic in the layout tests
    /// shows, so rects computed here line up with pixels in the 1280x720 output.
    /// </summary>
    static readonly SKSize Canvas = OverlayLayout.OutputSize;
    /// <summary>
    /// A model file that isn't there, so BackgroundBlur reports a Problem and passes the camera
    /// through unblurred, as the last test checks.
    /// </summary>
    const string NoModel = "no-such-model.onnx";
    /// <summary>
    /// Ink is the colour expected in the letterbox bars of full-screen mode, and it also serves as
    /// a distinct window fill.
    /// </summary>
    static readonly (byte R, byte G, byte B) Red = (255, 0, 0), Blue = (0, 0, 255), Green = (0, 255, 0),
        Ink = (0x13, 0x21, 0x1C);

    /// <summary>A FrameBox with one frame on offer, painted pixel by pixel.</summary>
    static FrameBox Box(int width, int height, Func<int, int, (byte R, byte G, byte B)> paint)
    {
        var box = new FrameBox();
        // BeginWrite hands out a writable buffer; nothing reaches a reader until Publish below.
        var frame = box.BeginWrite(width, height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var (r, g, b) = paint(x, y);
                // Rows may be padded, so the row offset uses Stride rather than 4 * width; bytes
                // are stored B, G, R, A.
                int i = y * frame.Stride + 4 * x;
                (frame.Pixels[i], frame.Pixels[i + 1], frame.Pixels[i + 2], frame.Pixels[i + 3]) = (b, g, r, 255);
            }
        box.Publish();
        return box;
    }

    /// <summary>
    /// 64x36 has the canvas's 16:9 aspect, so a solid source fills its rect with no bars.
    /// </summary>
    static FrameBox Solid((byte, byte, byte) colour) => Box(64, 36, (_, _) => colour);

    static Frame Draw(OverlaySettings settings, FrameBox camera, FrameBox screen,
        IEnumerable<(SharedWindow, FrameBox)>? windows = null, string model = NoModel)
    {
        // A new Compositor per draw keeps state from carrying over between tests.
        using var compositor = new Compositor(new BackgroundBlur(model));
        var output = new Frame(1280, 720);
        compositor.Draw(settings, camera, screen, windows ?? [], output);
        return output;
    }

    static (byte R, byte G, byte B) At(Frame frame, float x, float y)
    {
        // Coordinates are truncated to whole pixels, and the bytes are read back from BGRA order
        // into RGB.
        int i = (int)y * frame.Stride + 4 * (int)x;
        return (frame.Pixels[i + 2], frame.Pixels[i + 1], frame.Pixels[i]);
    }

    /// <summary>
    /// Blur and screen mirroring are off, so sampled colours come through unchanged.
    /// </summary>
    static readonly OverlaySettings Plain = new() { BlurCameraBackground = false, MirrorScreen = false };

    [Fact]
    public void TheCameraFillsTheFrameWithTheScreenOverlaidAtItsRect()
    {
        var rect = OverlayLayout.OverlayRect(Plain, Canvas);
        var frame = Draw(Plain, Solid(Red), Solid(Blue));
        Assert.Equal(Blue, At(frame, rect.MidX, rect.MidY));
        Assert.Equal(Red, At(frame, 5, 5));
        // This point is 30 px left of the overlay, so it is still camera.
        Assert.Equal(Red, At(frame, rect.Left - 30, rect.MidY));
    }

    [Fact]
    public void AFullFrameModeFitsTheScreenWholeWithNoOverlay()
    {
        // A 4:3 screen leaves Ink bars on both sides of the 16:9 canvas.
        var frame = Draw(Plain with { Mode = LayoutMode.FullScreen }, Solid(Red), Box(40, 30, (_, _) => Blue));
        // The 4:3 screen scaled to 720 high is 960 wide, leaving bars from 0 to 160 and from 1120
        // to 1280. x = 10 and x = 1270 fall in the bars, while 640 and 200 fall inside the screen.
        Assert.Equal(Ink, At(frame, 10, 360));
        Assert.Equal(Ink, At(frame, 1270, 360));
        Assert.Equal(Blue, At(frame, 640, 360));
        Assert.Equal(Blue, At(frame, 200, 700));
    }

    [Fact]
    public void AHiddenOverlayIsNotDrawn()
    {
        // CameraInScreen with the overlay hidden leaves only the screen, so the overlay's centre
        // shows screen blue.
        var settings = Plain with { Mode = LayoutMode.CameraInScreen, OverlayVisible = false };
        var rect = OverlayLayout.OverlayRect(settings, Canvas);
        var frame = Draw(settings, Solid(Red), Solid(Blue));
        Assert.Equal(Blue, At(frame, rect.MidX, rect.MidY));
    }

    [Fact]
    public void MirroringFlipsOnlyItsOwnSource()
    {
        var halves = Box(64, 36, (x, _) => x < 32 ? Red : Green);
        // PositionX = PositionY = 1 puts the screen overlay in the bottom-right corner, clear of
        // the sampled camera points on the left and top.
        var settings = Plain with { MirrorCamera = true, PositionX = 1, PositionY = 1 };
        var rect = OverlayLayout.OverlayRect(settings, Canvas);
        var frame = Draw(settings, halves, Box(64, 36, (x, _) => x < 32 ? Red : Green));
        // With the camera mirrored, its left (red) half lands on the right. So x = 20 shows green
        // and (1260, 20) shows red, while the unmirrored screen keeps red on its left.
        Assert.Equal(Green, At(frame, 20, 360));
        Assert.Equal(Red, At(frame, 1260, 20));
        Assert.Equal(Red, At(frame, rect.Left + 20, rect.MidY));
    }

    [Fact]
    public void SharedWindowsDrawAboveTheOverlayTheLastOnTop()
    {
        // Both windows, and the overlay, centred on the canvas.
        var first = new SharedWindow { Id = 1, Title = "a", PositionX = 0.5f, PositionY = 0.5f };
        // The narrower last window sits inside the first. The centre shows the last window's Ink,
        // and 10 px inside the first window's edge still shows its green.
        var last = first with { Id = 2, WidthFraction = 0.1f };
        var frame = Draw(Plain, Solid(Red), Solid(Blue), [(first, Solid(Green)), (last, Solid(Ink))]);
        var firstRect = OverlayLayout.RectFor(first, Canvas);
        Assert.Equal(Ink, At(frame, 640, 360));
        Assert.Equal(Green, At(frame, firstRect.Left + 10, firstRect.MidY));

        // FullCamera hides shared windows, so the centre is camera red.
        var hidden = Draw(Plain with { Mode = LayoutMode.FullCamera }, Solid(Red), Solid(Blue), [(first, Solid(Green))]);
        Assert.Equal(Red, At(hidden, 640, 360));
    }

    /// <summary>A red square (the person, to the test model) on a green and blue checkerboard.</summary>
    static FrameBox Person() => Box(1280, 720, (x, y) =>
        x is >= 480 and < 800 && y is >= 200 and < 520 ? Red : (x / 8 + y / 8) % 2 == 0 ? Green : Blue);

    [Fact]
    public void TheBlurKeepsThePersonSharpAndBlursTheRest()
    {
        var settings = new OverlaySettings { Mode = LayoutMode.FullCamera };
        // The test model marks red as the person. The centre stays sharp red, while the 8 px
        // green/blue checkerboard at (100, 100) blurs into a mix with low red.
        var frame = Draw(settings, Person(), Solid(Blue), model: Path.Combine(AppContext.BaseDirectory, "data", "red_mask.onnx"));
        Assert.Equal(Red, At(frame, 640, 360));
        var (r, g, b) = At(frame, 100, 100);
        Assert.True(r < 20 && g is > 60 and < 200 && b is > 60 and < 200, $"{r},{g},{b}");
    }

    [Fact]
    public void WithNoModelTheProblemSaysWhyAndTheCameraPassesThrough()
    {
        using (var blur = new BackgroundBlur(NoModel))
            Assert.StartsWith("Background blur isn't available", blur.Problem);
        // Default settings, unlike Plain, leave the blur setting as constructed. Without a model
        // the checkerboard passes through: (100, 100) gives 12 + 12, even, so green; (108, 100)
        // gives 13 + 12, odd, so blue.
        var frame = Draw(new OverlaySettings { Mode = LayoutMode.FullCamera }, Person(), Solid(Blue));
        Assert.Equal(Green, At(frame, 100, 100));
        Assert.Equal(Blue, At(frame, 108, 100));
    }
}
