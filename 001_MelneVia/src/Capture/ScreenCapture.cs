using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation.Metadata;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using GaldaNex.Core;
using WinRT;
using MelneVia.Interop;

namespace MelneVia.Capture;

/// <summary>
/// A CPU copy of the latest frame of a display or window (WGC), halved down to
/// the stream's width cap. The capture thread writes the back buffer of
/// `Frames` and publishes it.
/// </summary>
public sealed class ScreenCapture : IDisposable
{
    /// <summary>
    /// Interface id the interop factory is asked to return.
    /// </summary>
    private static readonly Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    // One Direct3D device, shared by every capture in the process.
    private static readonly object DeviceLock = new();
    private static IDirect3DDevice? _sharedDevice;

    private readonly int _minFrameMs;
    private readonly int _maxWidth;

    private GraphicsCaptureItem? _item;
    private Direct3D11CaptureFramePool? _pool;
    private GraphicsCaptureSession? _session;
    private Windows.Graphics.SizeInt32 _size;
    private int _busy;
    private long _lastFrameTick;
    private Frame? _scratch, _scratch2;
    private bool _disposed;

    public FrameBox Frames { get; } = new();

    /// <summary>Fires (off the UI thread) when the captured item goes away —
    /// e.g. its window closed.</summary>
    public event Action? Closed;

    public ScreenCapture(int fps = 30, int maxWidth = 1920)
    {
        // Minimum gap between copied frames, 3 ms short of the period so frames arriving slightly
        // early aren't dropped. At 30 fps: 1000 / 30 − 3 = 30 ms. An fps of 0 or less counts as 1
        // (997 ms).
        _minFrameMs = 1000 / Math.Max(1, fps) - 3;
        _maxWidth = maxWidth;
    }

    public static bool IsSupported => GraphicsCaptureSession.IsSupported();

    /// <summary>
    /// The capture item for a window, via the desktop interop.
    /// </summary>
    public static GraphicsCaptureItem? ItemForWindow(nint hwnd)
    {
        try
        {
            var interop = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>();
            var iid = GraphicsCaptureItemIid;
            var abi = interop.CreateForWindow(hwnd, ref iid);
            var item = GraphicsCaptureItem.FromAbi(abi);
            // The wrapper holds its own reference, so the one returned by the interop is released.
            Marshal.Release(abi);
            return item;
        }
        catch { return null; }
    }

    public static GraphicsCaptureItem? ItemForMonitor(nint monitor)
    {
        try
        {
            var interop = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>();
            var iid = GraphicsCaptureItemIid;
            var abi = interop.CreateForMonitor(monitor, ref iid);
            var item = GraphicsCaptureItem.FromAbi(abi);
            Marshal.Release(abi);
            return item;
        }
        catch { return null; }
    }

    public void Start(GraphicsCaptureItem item)
    {
        // Unhooks and disposes any previous capture. Stop sets _disposed, so it is cleared after.
        Stop();
        _disposed = false;
        _item = item;
        // The pool starts at the item's current size and is rebuilt when frames report another
        // size.
        _size = item.Size;

        var device = Device();
        // B8G8R8A8 frame pool, two buffers, free-threaded — frames arrive on a
        // thread-pool thread instead of marshalling to a UI dispatcher.
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            device, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _size);
        _pool.FrameArrived += OnFrameArrived;
        _item.Closed += OnItemClosed;

        _session = _pool.CreateCaptureSession(item);
        // The property exists only on newer Windows builds, and setting it can still be refused.
        if (ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired"))
            try { _session.IsBorderRequired = false; } catch { /* unavailable */ }
        _session.StartCapture();
    }

    public void Stop()
    {
        // Set first, so a frame already awaiting its copy drops the result.
        _disposed = true;
        // Unsubscribe before disposing, so no handler runs against a disposed pool.
        if (_item is not null) _item.Closed -= OnItemClosed;
        if (_pool is not null) _pool.FrameArrived -= OnFrameArrived;
        _session?.Dispose();
        _pool?.Dispose();
        _session = null;
        _pool = null;
        _item = null;
        Frames.Clear();
    }

    public void Dispose() => Stop();

    private void OnItemClosed(GraphicsCaptureItem sender, object args) => Closed?.Invoke();

    private async void OnFrameArrived(Direct3D11CaptureFramePool pool, object args)
    {
        // Taken and disposed before the busy check, so even skipped frames return their buffer to
        // the two-buffer pool.
        using var frame = pool.TryGetNextFrame();
        if (frame is null) return;
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;   // shed load: one copy at a time
        try
        {
            // On a resize the pool is rebuilt at the new size and this frame is dropped; the next
            // one arrives at the right size.
            if (frame.ContentSize.Width != _size.Width || frame.ContentSize.Height != _size.Height)
            {
                _size = frame.ContentSize;
                pool.Recreate(Device(), Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _size);
                return;
            }

            // Pace to the frame-rate target first, so the (expensive) surface copy
            // only runs at the cap — not at the display's full refresh rate.
            var now = Environment.TickCount64;
            // Early returns still clear _busy in finally.
            if (now - _lastFrameTick < _minFrameMs)
                return;
            _lastFrameTick = now;

            using var bitmap = await SoftwareBitmap.CreateCopyFromSurfaceAsync(frame.Surface, BitmapAlphaMode.Premultiplied);
            // Stop may have run during the await.
            if (_disposed) return;
            Copy(bitmap);
        }
        catch { /* transient capture error — skip the frame */ }
        finally { Volatile.Write(ref _busy, 0); }
    }

    private void Copy(SoftwareBitmap bitmap)
    {
        // Copied into B8G8R8A8 buffers, 4 bytes per pixel.
        var src = (W: bitmap.PixelWidth, H: bitmap.PixelHeight);
        var steps = FrameScaler.HalvingsFor(src.W, _maxWidth);
        if (steps == 0)
        {
            // Already within budget — straight into the display buffer.
            var direct = Frames.BeginWrite(src.W, src.H);
            bitmap.CopyToBuffer(direct.Pixels.AsBuffer());
            Frames.Publish();
            return;
        }

        // Halve down to the width cap through reused scratch frames; the last
        // step writes straight into the display buffer.
        if (_scratch is null || _scratch.Width != src.W || _scratch.Height != src.H)
            _scratch = new Frame(src.W, src.H);
        bitmap.CopyToBuffer(_scratch.Pixels.AsBuffer());

        Frame src_ = _scratch, dst;
        for (var i = 0; i < steps; i++)
        {
            // Integer halving drops an odd row or column: 1921 becomes 960.
            var w = src_.Width / 2;
            var h = src_.Height / 2;
            if (i == steps - 1)
            {
                // The last step writes straight into the published buffer, so that buffer is only
                // ever the final size.
                dst = Frames.BeginWrite(w, h);
            }
            else
            {
                if (_scratch2 is null || _scratch2.Width != w || _scratch2.Height != h)
                    _scratch2 = new Frame(w, h);
                dst = _scratch2;
            }
            FrameScaler.Halve(src_, dst);
            src_ = dst;
        }
        Frames.Publish();
    }

    private static IDirect3DDevice Device()
    {
        lock (DeviceLock)
        {
            // Created once under the lock; every later call returns the same device.
            if (_sharedDevice is not null) return _sharedDevice;

            // Hardware device first, WARP as the fallback.
            var hr = Native.D3D11CreateDevice(IntPtr.Zero, Native.D3D_DRIVER_TYPE_HARDWARE, IntPtr.Zero,
                Native.D3D11_CREATE_DEVICE_BGRA_SUPPORT, IntPtr.Zero, 0, Native.D3D11_SDK_VERSION,
                out var device, out _, out var context);
            // A negative HRESULT is a failure; WARP renders in software.
            if (hr < 0)
                hr = Native.D3D11CreateDevice(IntPtr.Zero, Native.D3D_DRIVER_TYPE_WARP, IntPtr.Zero,
                    Native.D3D11_CREATE_DEVICE_BGRA_SUPPORT, IntPtr.Zero, 0, Native.D3D11_SDK_VERSION,
                    out device, out _, out context);
            // Throws if both attempts failed; nothing is cached, so the next call tries again.
            Marshal.ThrowExceptionForHR(hr);

            try
            {
                var iid = Native.IID_IDXGIDevice;
                Marshal.ThrowExceptionForHR(Marshal.QueryInterface(device, in iid, out var dxgi));
                try
                {
                    Marshal.ThrowExceptionForHR(Native.CreateDirect3D11DeviceFromDXGIDevice(dxgi, out var winrtDevice));
                    _sharedDevice = MarshalInterface<IDirect3DDevice>.FromAbi(winrtDevice);
                    Marshal.Release(winrtDevice);
                }
                finally { Marshal.Release(dxgi); }
            }
            finally
            {
                // The raw device and context are released in every case; the WinRT wrapper holds
                // its own reference.
                Marshal.Release(device);
                if (context != IntPtr.Zero) Marshal.Release(context);
            }

            return _sharedDevice;
        }
    }
}
