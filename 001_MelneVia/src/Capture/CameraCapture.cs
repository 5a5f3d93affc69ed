using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Enumeration;
using Windows.Media.MediaProperties;
using GaldaNex.Core;

namespace MelneVia.Capture;

/// <summary>
/// The eye's own vision: frames from a webcam. Colour, since brands sometimes
/// mean something.
/// </summary>
public sealed class CameraCapture : IAsyncDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private MediaCapture? _capture;
    private MediaFrameReader? _reader;

    public FrameBox Frames { get; } = new();

    /// <summary>
    /// Every enabled camera, minus the eye's own.
    /// </summary>
    public static async Task<List<CameraInfo>> ListAsync()
    {
        DeviceInformationCollection found =
            await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
        // Disabled devices are skipped, and the name match ignores case.
        List<CameraInfo> cameras = found
            .Where(d => d.IsEnabled && !d.Name.Contains("GaldaNex",
                StringComparison.OrdinalIgnoreCase))
            .Select(d => new CameraInfo(d.Id, d.Name))
            .ToList();
        return cameras;
    }

    /// <summary>Stops whatever camera was running and starts this one.
    /// Null or empty just stops.</summary>
    public async Task StartAsync(string deviceId)
    {
        // Start and stop are serialised, so two overlapping starts cannot both open a camera.
        await _gate.WaitAsync();
        try
        {
            // The old camera is stopped even when the new id is null or empty.
            await StopCoreAsync();
            if (string.IsNullOrEmpty(deviceId))
                return;

            // Exclusive first: with it we can pick the camera's format. If that
            // fails for any reason other than being blocked, fall back to shared.
            bool exclusive = true;
            MediaCapture capture;
            try
            {
                capture = await InitializeAsync(deviceId, MediaCaptureSharingMode.ExclusiveControl);
            }
            catch (UnauthorizedAccessException)
            {
                // Blocked, not busy.
                throw new CameraBlockedException();
            }
            catch
            {
                // If the shared attempt throws too, that exception reaches the caller and no
                // camera is left running.
                capture = await InitializeAsync(deviceId, MediaCaptureSharingMode.SharedReadOnly);
                exclusive = false;
            }

            // Stored before the source and reader are set up, so if any later step throws, the
            // next start or stop still disposes this capture.
            _capture = capture;

            MediaFrameSource source = PickSource(capture)
                ?? throw new InvalidOperationException("This camera has no colour video stream.");

            // The format can only be changed under exclusive control.
            if (exclusive)
            {
                MediaFrameFormat? format = PickFormat(source);
                if (format is not null)
                    try { await source.SetFormatAsync(format); }
                    catch { /* a webcam that won't change shape still works */ }
            }

            MediaFrameReader reader = await capture.CreateFrameReaderAsync(
                source, MediaEncodingSubtypes.Bgra8);

            // Latest-frame, never queued.
            reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
            reader.FrameArrived += OnFrameArrived;

            MediaFrameReaderStartStatus status = await reader.StartAsync();
            if (status != MediaFrameReaderStartStatus.Success)
            {
                // Unhooked and disposed here because _reader is never set on this path, so
                // StopCoreAsync would not reach it.
                reader.FrameArrived -= OnFrameArrived;
                reader.Dispose();
                throw new InvalidOperationException(status == MediaFrameReaderStartStatus.ExclusiveControlNotAvailable
                    ? "Another app is using the camera."
                    : $"The camera didn't start ({status}).");
            }
            _reader = reader;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await StopCoreAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    private static async Task<MediaCapture> InitializeAsync(string? deviceId, MediaCaptureSharingMode sharing)
    {
        MediaCapture capture = new();
        try
        {
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                VideoDeviceId = deviceId,
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                SharingMode = sharing
            });
            return capture;
        }
        catch
        {
            // A failed exclusive attempt must release the device before the shared attempt tries
            // to open it.
            capture.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Colour video, and if there's more than one stream, the record stream,
    /// then the preview stream, then whatever is left.
    /// </summary>
    private static MediaFrameSource? PickSource(MediaCapture capture)
    {
        List<MediaFrameSource> colour = capture.FrameSources.Values
            .Where(s => s.Info.SourceKind == MediaFrameSourceKind.Color)
            .ToList();
        return colour.FirstOrDefault(s => s.Info.MediaStreamType == MediaStreamType.VideoRecord)
            ?? colour.FirstOrDefault(s => s.Info.MediaStreamType == MediaStreamType.VideoPreview)
            ?? colour.FirstOrDefault();
    }

    /// <summary>
    /// The best the camera can do: at least 24 fps, as close to 720p and then
    /// to 30 fps as it has.
    /// </summary>
    private static MediaFrameFormat? PickFormat(MediaFrameSource source) =>
        source.SupportedFormats
            .Where(f => f.VideoFormat is not null && FrameRateOf(f) >= 24)
            .OrderBy(f => Math.Abs((int)f.VideoFormat.Width - 1280)
                        + Math.Abs((int)f.VideoFormat.Height - 720))
            .ThenBy(f => Math.Abs(FrameRateOf(f) - 30))
            .FirstOrDefault();

    /// <summary>
    /// A zero denominator yields 0, which the 24 fps filter then drops. 30000/1001 gives about
    /// 29.97.
    /// </summary>
    internal static double FrameRateOf(MediaFrameFormat f) =>
        f.FrameRate.Denominator != 0
            ? (double)f.FrameRate.Numerator / f.FrameRate.Denominator
            : 0;

    private void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        try
        {
            using MediaFrameReference frame = sender.TryAcquireLatestFrame();
            SoftwareBitmap? bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
            if (bitmap is null)
                return;

            using (bitmap)
            {
                // Each frame fills the buffer sized to the bitmap and is only published once the
                // copy has finished.
                Frame buffer = Frames.BeginWrite(bitmap.PixelWidth, bitmap.PixelHeight);
                bitmap.CopyToBuffer(buffer.Pixels.AsBuffer());
                Frames.Publish();
            }
        }
        catch
        {
            // The reader is being torn down under us.
        }
    }

    private async Task StopCoreAsync()
    {
        if (_reader is not null)
        {
            // Unhooked before stopping so no new frame is written while the capture is disposed
            // and the buffer cleared.
            _reader.FrameArrived -= OnFrameArrived;
            try { await _reader.StopAsync(); } catch { }
            _reader.Dispose();
            _reader = null;
        }
        _capture?.Dispose();
        _capture = null;
        // Runs on every stop and before every start, so the previous camera's last frame is never
        // kept.
        Frames.Clear();
    }

    /// <summary>
    /// Goes through the gate, so it waits for any start that is still running.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync();
}
