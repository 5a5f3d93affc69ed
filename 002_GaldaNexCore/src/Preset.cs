namespace GaldaNex.Core;

/// <summary>
/// A saved snapshot of <see cref="OverlaySettings"/> under a name, so each
/// template fully remembers its own main-overlay layout (mode, shape, size,
/// resize, position) independently of the live draft -- switching templates
/// swaps the preview's overlay layout, not just which camera is on.
/// </summary>
public sealed record Preset
{
    /// <summary>
    /// A new Guid is made on every construction unless one is supplied. A preset that is loaded
    /// back from storage is expected to carry its stored Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Required, never defaulted: every preset is created with a name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Holds a full settings snapshot. Because the record is immutable, later edits to the live
    /// draft do not change it.
    /// </summary>
    public required OverlaySettings Settings { get; init; }
}
