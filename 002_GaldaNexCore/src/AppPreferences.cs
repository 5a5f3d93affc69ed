namespace GaldaNex.Core;

/// <summary>
/// The last overlay setup, remembered between launches so the app reopens the
/// way it was left. Every field defaults to a fresh launch's own value, so a
/// preferences file written before a given field existed still loads cleanly
/// -- falling back to the default for anything missing.
/// </summary>
public sealed record AppPreferences
{
    /// <summary>
    /// Defaults to a fresh OverlaySettings, so a file without this field still yields the standard
    /// layout.
    /// </summary>
    public OverlaySettings Settings { get; init; } = new();

    /// <summary>
    /// The saved camera's identifier, if any. Not validated against the
    /// currently-present device list here.
    /// </summary>
    public string? CameraId { get; init; }

    /// <summary>
    /// The live overlay's glass frame. Defaults to on -- a fresh launch starts
    /// with the frame already showing.
    /// </summary>
    public bool Glass { get; init; } = true;

    /// <summary>The preview window's own bounds <c>(left, top, width, height)</c>, if moved or resized; null until then.</summary>
    public double[]? WindowBounds { get; init; }
}
