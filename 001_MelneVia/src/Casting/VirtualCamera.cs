using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using GaldaNex.Core;
using Microsoft.Win32;

namespace MelneVia.Casting;

/// <summary>
/// The Windows 11 virtual camera "GaldaNex". Windows' Frame Server loads the
/// GaldaNex media source (a COM DLL the installer registers, not in this
/// repository); this app registers the camera for the session and hands the
/// media source each output frame through one named shared-memory section.
/// </summary>
public sealed class VirtualCamera : IDisposable
{
    /// <summary>The media source's COM class, as the installer registers it.</summary>
    public const string MediaSourceClsid = "{0B6F8762-C17B-4B10-BA8C-995625EF6761}";
    public const string FriendlyName = "GaldaNex";

    /// <summary>
    /// The section the media source creates when it starts streaming: a header
    /// (int32 width, height, stride at 0, 4, 8; int64 sequence at 16, odd while
    /// a frame is being written), then the BGRA pixels at <see cref="HeaderSize"/>.
    /// </summary>
    public const string SectionName = @"Global\GaldaNex.Frames";
    public const int HeaderSize = 32;

    private static readonly string LogFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelneVia", "Logs", "camera.log");
    private static readonly object LogLock = new();

    // MF_VERSION: MF_SDK_VERSION 2 in the high word, MF_API_VERSION 0x70 in the low one.
    private const uint MF_VERSION = 0x00020070;
    // IMFVirtualCamera's own methods follow IUnknown's 3 and IMFAttributes' 30.
    private const int StartSlot = 36, StopSlot = 37, RemoveSlot = 38, ShutdownSlot = 43;

    [DllImport("mfplat.dll")]
    private static extern int MFStartup(uint version, uint flags);

    [DllImport("mfplat.dll")]
    private static extern int MFShutdown();

    [DllImport("mfsensorgroup.dll", CharSet = CharSet.Unicode)]
    private static extern int MFCreateVirtualCamera(int type, int lifetime, int access, string friendlyName,
        string sourceId, nint categories, uint categoryCount, out nint virtualCamera);

    private readonly object _lock = new();
    private nint _camera;
    private bool _mfStarted;
    private MemoryMappedFile? _section;
    private MemoryMappedViewAccessor? _view;
    private long _sequence;
    private long _nextOpenTry;

    /// <summary>Why the last start didn't cast, for the status line.</summary>
    public string? Message { get; private set; }

    /// <summary>Appends a time-stamped line to the camera log. Never throws.</summary>
    public static void Log(string message)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never take the app down.
        }
    }

    /// <summary>Registers and starts the camera. Blocks; run it off the UI thread.</summary>
    public CastState Start()
    {
        lock (_lock)
        {
            Message = null;
            Log("Cast: starting.");
            if (Environment.OSVersion.Version.Build < 22000)
            {
                Message = "Casting as a camera needs Windows 11.";
                Log($"Cast: Windows {Environment.OSVersion.Version} has no virtual cameras.");
                return CastState.Unsupported;
            }
            using (var key = Registry.ClassesRoot.OpenSubKey($@"CLSID\{MediaSourceClsid}\InprocServer32"))
                if (key is null)
                {
                    Message = "The GaldaNex camera isn't set up: run the installer again.";
                    Log($"Cast: the media source {MediaSourceClsid} isn't registered.");
                    return CastState.NotInstalled;
                }

            int hr = MFStartup(MF_VERSION, 0);
            if (hr < 0) return Fail("MFStartup", hr);
            _mfStarted = true;
            // A software camera source, for this session and this user only.
            hr = MFCreateVirtualCamera(0, 0, 0, FriendlyName, MediaSourceClsid, 0, 0, out _camera);
            if (hr < 0) return Fail("MFCreateVirtualCamera", hr);
            Log("Cast: virtual camera created.");
            // No callback: Start returns once the camera is registered.
            hr = Call(_camera, StartSlot, 0);
            if (hr < 0) return Fail("IMFVirtualCamera.Start", hr);
            Log("Cast: casting.");
            return CastState.Casting;
        }
    }

    private CastState Fail(string step, int hr)
    {
        Message = $"The camera didn't start: {Marshal.GetExceptionForHR(hr)?.Message ?? $"0x{hr:X8}"}";
        Log($"Cast: {step} failed, 0x{hr:X8}: {Message}");
        StopCore();
        return CastState.Failed;
    }

    /// <summary>
    /// Hands one output frame to the media source. Until the media source has
    /// made the section (it does when a call app opens the camera) the frame is dropped.
    /// </summary>
    public void Send(Frame frame)
    {
        lock (_lock)
        {
            if (_camera == 0 || (_view is null && !TryOpenSection())) return;
            var view = _view!;
            if (view.Capacity < HeaderSize + frame.Pixels.Length) return;
            view.Write(16, ++_sequence);        // odd: being written
            view.Write(0, frame.Width);
            view.Write(4, frame.Height);
            view.Write(8, frame.Stride);
            view.WriteArray(HeaderSize, frame.Pixels, 0, frame.Pixels.Length);
            Thread.MemoryBarrier();
            view.Write(16, ++_sequence);        // even: complete
        }
    }

    private bool TryOpenSection()
    {
        // Tried at most once a second, so a camera nobody watches costs nothing.
        if (Environment.TickCount64 < _nextOpenTry) return false;
        _nextOpenTry = Environment.TickCount64 + 1000;
        try
        {
            _section = MemoryMappedFile.OpenExisting(SectionName, MemoryMappedFileRights.ReadWrite);
            _view = _section.CreateViewAccessor();
            _sequence = 0;
            Log("Cast: the media source's frame section is open.");
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (Exception ex)
        {
            Log($"Cast: couldn't open the frame section: {ex.Message}");
            _section?.Dispose();
            _section = null;
            return false;
        }
    }

    /// <summary>Stops and removes the camera. Blocks; run it off the UI thread.</summary>
    public void Stop()
    {
        lock (_lock)
        {
            if (_camera != 0) Log("Cast: stopping.");
            StopCore();
        }
    }

    private void StopCore()
    {
        _view?.Dispose();
        _section?.Dispose();
        _view = null;
        _section = null;
        if (_camera != 0)
        {
            foreach (var (slot, name) in new[] { (StopSlot, "Stop"), (RemoveSlot, "Remove"), (ShutdownSlot, "Shutdown") })
            {
                int hr = Call(_camera, slot);
                if (hr < 0) Log($"Cast: IMFVirtualCamera.{name} failed, 0x{hr:X8}.");
            }
            Marshal.Release(_camera);
            _camera = 0;
        }
        if (_mfStarted) MFShutdown();
        _mfStarted = false;
    }

    public void Dispose() => Stop();

    /// <summary>Calls a method of a COM object by its vtable slot.</summary>
    private static unsafe int Call(nint com, int slot) =>
        ((delegate* unmanaged[Stdcall]<nint, int>)(*(void***)com)[slot])(com);

    private static unsafe int Call(nint com, int slot, nint argument) =>
        ((delegate* unmanaged[Stdcall]<nint, nint, int>)(*(void***)com)[slot])(com, argument);
}
