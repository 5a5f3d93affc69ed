namespace MelneVia.Capture;

/// <summary>A camera in the picker: its device id and the name it shows.</summary>
public sealed record CameraInfo(string Id, string Name);

/// <summary>Windows' privacy settings block this app from the camera.</summary>
public sealed class CameraBlockedException() : Exception("Windows is blocking the camera for this app.");
