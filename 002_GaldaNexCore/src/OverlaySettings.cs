using System.Text.Json.Serialization;

namespace GaldaNex.Core;

/// <summary>The four screen/camera arrangements.</summary>
public enum LayoutMode
{
    /// <summary>Camera as the full frame, screen as the overlay.</summary>
    ScreenInCamera,
    /// <summary>Screen as the full frame, camera as the overlay.</summary>
    CameraInScreen,
    /// <summary>Camera full-frame on its own.</summary>
    FullCamera,
    /// <summary>Screen full-frame on its own.</summary>
    FullScreen,
}

/// <summary>The overlay's outline, in the order Next overlay shape steps through.</summary>
public enum OverlayShape
{
    Wide,
    Square,
    Circle,
    /// <summary>A 3:4 portrait rectangle with rounded corners.</summary>
    RoundedRect,
}

/// <summary>The overlay's preset widths.</summary>
public enum OverlaySize { Small, Medium, Large }

/// <summary>
/// Mode and size helpers, written as extension methods so callers can use them as mode.Label() and
/// similar.
/// </summary>
public static class LayoutModeInfo
{
    /// <summary>
    /// Lists the modes in declaration order.
    /// </summary>
    public static readonly LayoutMode[] All =
        [LayoutMode.ScreenInCamera, LayoutMode.CameraInScreen, LayoutMode.FullCamera, LayoutMode.FullScreen];

    public static string Label(this LayoutMode mode) => mode switch
    {
        LayoutMode.ScreenInCamera => "Screen in camera",
        LayoutMode.CameraInScreen => "Camera in screen",
        LayoutMode.FullCamera => "Full camera",
        _ => "Full screen",
    };

    /// <summary>
    /// The full-frame modes show only one source, so there is no overlay to lay out.
    /// </summary>
    public static bool IsFullFrame(this LayoutMode mode) =>
        mode is LayoutMode.FullScreen or LayoutMode.FullCamera;

    /// <summary>
    /// True when the camera is the full-frame backdrop rather than the overlay.
    /// </summary>
    public static bool BaseIsCamera(this LayoutMode mode) =>
        mode is LayoutMode.ScreenInCamera or LayoutMode.FullCamera;

    /// <summary>
    /// Preset widths as a fraction of canvas width. Any value not listed falls through to the
    /// largest one, 0.4375.
    /// </summary>
    public static float BaseWidthFraction(this OverlaySize size) => size switch
    {
        OverlaySize.Small => 0.25f,
        OverlaySize.Medium => 0.3375f,
        _ => 0.4375f,
    };
}

/// <summary>
/// How the overlay should look: the live-side PiP frame (one "main picture"
/// beneath it as the backdrop).
/// </summary>
public sealed record OverlaySettings
{
    /// <summary>
    /// A fresh settings value is camera-backed with a medium wide overlay centred in its free span.
    /// </summary>
    public LayoutMode Mode { get; init; } = LayoutMode.ScreenInCamera;

    public OverlayShape Shape { get; init; } = OverlayShape.Wide;

    public OverlaySize Size { get; init; } = OverlaySize.Medium;

    /// <summary>
    /// Width as a fraction of the output frame, overriding the discrete
    /// <see cref="Size"/> preset's width while set. Picking a new size with
    /// <see cref="WithSize"/> clears it back to null.
    /// </summary>
    public float? CustomWidthFraction { get; init; }

    /// <summary>
    /// Where the top-left corner of the overlay's rectangle sits, as a 0..1
    /// fraction of the total space left between the frame's margin and the
    /// overlay's own size -- the same machinery whether that size is the
    /// discrete preset or a <see cref="CustomWidthFraction"/>. 0 and 1 are
    /// the two edges on each axis.
    /// </summary>
    public float PositionX { get; init; } = 0.5f;

    /// <summary>
    /// Same 0..1 meaning as PositionX, on the vertical axis.
    /// </summary>
    public float PositionY { get; init; } = 0.5f;

    /// <summary>
    /// Whether the overlay draws at all. Independent of Mode and Size -- the
    /// saved choice still stands for the next mode you switch to; toggling
    /// back on just restores the settings exactly as they were.
    /// </summary>
    public bool OverlayVisible { get; init; } = true;

    /// <summary>
    /// Flip each source's own frame horizontally before it's drawn anywhere
    /// else -- independent of which layer is on top and which role it plays
    /// in the current mode.
    /// </summary>
    public bool MirrorCamera { get; init; } = false;

    /// <summary>
    /// The screen starts mirrored and the camera does not. Each flag is applied only to its own
    /// source.
    /// </summary>
    public bool MirrorScreen { get; init; } = true;

    /// <summary>
    /// Blur the camera's own feed before it's drawn as the layer's own
    /// backdrop.
    /// </summary>
    public bool BlurCameraBackground { get; init; } = true;

    /// <summary>
    /// Whether the overlay draws at all -- false for the full-frame modes.
    /// </summary>
    [JsonIgnore]
    public bool ShowsOverlay => !Mode.IsFullFrame() && OverlayVisible;

    /// <summary>
    /// Whether shared windows draw over this layout -- everything but
    /// Full Camera, and only while the overlay is visible.
    /// </summary>
    [JsonIgnore]
    public bool ShowsSharedWindows => Mode != LayoutMode.FullCamera && OverlayVisible;

    /// <summary>
    /// The effective width fraction shown (and drawn): the dragged
    /// <see cref="CustomWidthFraction"/> once one has been set, otherwise the
    /// discrete <see cref="Size"/> preset's own default width.
    /// </summary>
    [JsonIgnore]
    public float WidthFraction =>
        CustomWidthFraction ?? Size.BaseWidthFraction();

    /// <summary>
    /// Picking a new size clears any custom drag-resize, which sits above
    /// the discrete presets.
    /// </summary>
    public OverlaySettings WithSize(OverlaySize size) =>
        this with { Size = size, CustomWidthFraction = null };

    /// <summary>
    /// Swaps which source is the base while keeping the same overlay or full-frame kind. Size,
    /// shape and position carry over unchanged.
    /// </summary>
    public OverlaySettings Swapped() => this with
    {
        Mode = Mode switch
        {
            LayoutMode.ScreenInCamera => LayoutMode.CameraInScreen,
            LayoutMode.CameraInScreen => LayoutMode.ScreenInCamera,
            LayoutMode.FullCamera => LayoutMode.FullScreen,
            _ => LayoutMode.FullCamera,
        },
    };

    /// <summary>
    /// Next shape in order, wrapping around after the fourth.
    /// </summary>
    public OverlaySettings WithNextShape() => this with
    {
        Shape = (OverlayShape)(((int)Shape + 1) % 4),
    };
}
