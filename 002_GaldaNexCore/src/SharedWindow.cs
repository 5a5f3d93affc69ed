namespace GaldaNex.Core;

/// <summary>
/// A chosen window's own draggable/resizable overlay thumbnail within the
/// screen source's virtual frame, independent of the main overlay -- each
/// with its own position and size, and drawn on top of the frame's own main
/// layer.
/// </summary>
public sealed record SharedWindow
{
    /// <summary>
    /// Identifies the thumbnail. The title alone is not used as its key.
    /// </summary>
    public required long Id { get; init; }

    public required string Title { get; init; }

    /// <summary>
    /// The source window's own width / height ratio, captured once when the
    /// window is first shared -- the draw size derives from this rather than
    /// from the captured frame itself, so dragging a thumbnail's position
    /// never drifts into a resize mid-drag.
    /// </summary>
    public float Aspect { get; init; } = 16f / 9f;

    /// <summary>
    /// Same 0..1 meaning as the overlay's position, so a new thumbnail starts at the top-left
    /// margin.
    /// </summary>
    public float PositionX { get; init; }

    public float PositionY { get; init; }

    /// <summary>
    /// The default width is 0.32 of the canvas, about 410 px on 1280, before any fit.
    /// </summary>
    public float WidthFraction { get; init; } = 0.32f;

    /// <summary>
    /// Per-thumbnail horizontal flip, so flipping one doesn't touch the
    /// overlay's own mirror or any other thumbnail.
    /// </summary>
    public bool Mirrored { get; init; }
}
