using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelneVia.Interop;

namespace MelneVia;

/// <summary>
/// The output picture on its own, in a window of its own: the same bitmap the
/// preview shows, so the two never differ.
/// </summary>
public sealed class OutputWindow : Window
{
    public OutputWindow(WriteableBitmap frame)
    {
        Title = "MelneVia output";
        Width = 960;
        Height = 540;
        Background = Brushes.Black;
        Content = new Image { Source = frame, Stretch = Stretch.Uniform };
    }

    /// <summary>Borderless over the whole of the given display.</summary>
    public void EnterFullScreen(nint monitor)
    {
        WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // The monitor's bounds are in physical pixels, so they are applied as they are.
        var bounds = Native.MonitorInfo(monitor).rcMonitor;
        Native.SetWindowPos(new WindowInteropHelper(this).Handle, Native.HWND_TOP,
            bounds.Left, bounds.Top, bounds.Width, bounds.Height, 0);
        Activate();
    }
}
