/*
 * Checks OverlayLayout's pure geometry on the 1280x720 canvas and the OverlaySettings helpers that
 * return changed copies. These cover placement by fraction and its inverse, fitting inside the
 * margins, corner radii and the mode and shape cycles.
 */
using SkiaSharp;
using Xunit;

namespace GaldaNex.Core.Tests;

public class OverlayLayoutTests
{
    static readonly SKSize Canvas = OverlayLayout.OutputSize;

    [Fact]
    public void PositionInvertsRectAndStopsAtTheEdges()
    {
        var settings = new OverlaySettings { PositionX = 0.3f, PositionY = 0.7f };
        var rect = OverlayLayout.OverlayRect(settings, Canvas);
        // Medium wide: 432 x 243, spread over the free span inside the 32 px margins.
        Assert.Equal(SKRect.Create(32 + 0.3f * 784, 32 + 0.7f * 413, 432, 243), rect);

        var (x, y) = OverlayLayout.Position(rect.Location, settings, Canvas);
        Assert.Equal(0.3f, x, 3);
        Assert.Equal(0.7f, y, 3);
        // Position converts a rect's top-left corner back to fractions and clamps them to 0..1, so
        // a far-off point gives (0, 1).
        Assert.Equal((0f, 1f), OverlayLayout.Position(new SKPoint(-500, 5000), settings, Canvas));
    }

    [Fact]
    public void FittedShrinksKeepingAspectAndNeverGrows()
    {
        var fitted = OverlayLayout.Fitted(new SKSize(960, 768), Canvas);
        // 960x768 is too tall for 720 - 64 = 656, so it shrinks to 656 high and 820 wide; a size
        // that already fits is left unchanged.
        Assert.Equal(656, fitted.Height, 2);
        Assert.Equal(960 / 768f, fitted.Width / fitted.Height, 3);
        Assert.Equal(new SKSize(100, 50), OverlayLayout.Fitted(new SKSize(100, 50), Canvas));
    }

    [Fact]
    public void ShapeForRecomputesOnlyACirclesRadiusAfterAShrink()
    {
        var circle = OverlayLayout.ShapeFor(
            new OverlaySettings { Shape = OverlayShape.Circle, CustomWidthFraction = 1.2f }, Canvas);
        // A circle at width fraction 1.2 would be 1536 px across, so it shrinks to 656 and its
        // radius is recomputed as half that, 328.
        Assert.Equal(656, circle.Size.Height, 2);
        Assert.Equal(328, circle.CornerRadius, 2);

        // The 3:4 portrait shape at the largest width overflows too, and keeps its canvas-based radius.
        var portrait = OverlayLayout.ShapeFor(
            new OverlaySettings { Shape = OverlayShape.RoundedRect, CustomWidthFraction = 0.75f }, Canvas);
        Assert.Equal(656, portrait.Size.Height, 2);
        Assert.Equal(0.75f, portrait.Size.Width / portrait.Size.Height, 3);
        // The portrait shape at 0.75 is 960 wide and 1280 high, which also shrinks to 656 high,
        // but its radius stays 1280 * 0.0225 = 28.8.
        Assert.Equal(1280 * 0.0225f, portrait.CornerRadius, 3);
    }

    [Fact]
    public void SizeForFloorsTheAspect()
    {
        var size = OverlayLayout.SizeFor(
            new SharedWindow { Id = 1, Title = "t", Aspect = 0, WidthFraction = 0.05f }, Canvas);
        // Width 0.05 * 1280 = 64, and the 640 height means an Aspect of 0 is floored to 0.1 rather
        // than dividing by zero.
        Assert.Equal(new SKSize(64, 640), size);
    }
}

public class OverlaySettingsTests
{
    [Fact]
    public void SwappedMapsEachModeToItsPair()
    {
        LayoutMode Swap(LayoutMode mode) => new OverlaySettings { Mode = mode }.Swapped().Mode;
        Assert.Equal(LayoutMode.CameraInScreen, Swap(LayoutMode.ScreenInCamera));
        Assert.Equal(LayoutMode.ScreenInCamera, Swap(LayoutMode.CameraInScreen));
        Assert.Equal(LayoutMode.FullScreen, Swap(LayoutMode.FullCamera));
        Assert.Equal(LayoutMode.FullCamera, Swap(LayoutMode.FullScreen));
    }

    [Fact]
    public void WithNextShapeWrapsAfterTheFourth()
    {
        var settings = new OverlaySettings();
        var seen = new List<OverlayShape>();
        // The loop records the shape before each step, so the fifth entry shows the cycle wrapping
        // back to Wide.
        for (int i = 0; i < 5; i++, settings = settings.WithNextShape()) seen.Add(settings.Shape);
        Assert.Equal([OverlayShape.Wide, OverlayShape.Square, OverlayShape.Circle,
            OverlayShape.RoundedRect, OverlayShape.Wide], seen);
    }

    [Fact]
    public void WithSizeClearsACustomWidth()
    {
        var resized = new OverlaySettings { CustomWidthFraction = 0.6f };
        // A custom width overrides the size preset in WidthFraction.
        Assert.Equal(0.6f, resized.WidthFraction);
        var small = resized.WithSize(OverlaySize.Small);
        Assert.Null(small.CustomWidthFraction);
        Assert.Equal(0.25f, small.WidthFraction);
    }

    [Fact]
    public void WhatShowsByModeAndVisibility()
    {
        var overlay = new OverlaySettings { Mode = LayoutMode.CameraInScreen };
        Assert.True(overlay.ShowsOverlay && overlay.ShowsSharedWindows);
        var hidden = overlay with { OverlayVisible = false };
        Assert.False(hidden.ShowsOverlay || hidden.ShowsSharedWindows);
        var fullScreen = overlay with { Mode = LayoutMode.FullScreen };
        Assert.False(fullScreen.ShowsOverlay);
        Assert.True(fullScreen.ShowsSharedWindows);
        var fullCamera = overlay with { Mode = LayoutMode.FullCamera };
        // Hiding the overlay also hides shared windows. FullScreen still shows windows, while
        // FullCamera shows neither.
        Assert.False(fullCamera.ShowsOverlay || fullCamera.ShowsSharedWindows);
    }
}
