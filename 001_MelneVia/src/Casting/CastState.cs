namespace MelneVia.Casting;

/// <summary>
/// The state of casting.
/// </summary>
public enum CastState { Off, Starting, Casting, Stopping, Restarting, Failed, Unsupported, NotInstalled }
