namespace MelneVia.Capture;

/// <summary>Another app's window, or a whole screen — a row in the picker.</summary>
/// <param name="Handle">the window handle, or the monitor's.</param>
public sealed record DisplayOption(nint Handle, string DeviceName, string Name, string Detail);
