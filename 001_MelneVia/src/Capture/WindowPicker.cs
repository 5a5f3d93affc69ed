using System.Diagnostics;
using System.Runtime.InteropServices;
using MelneVia.Interop;

namespace MelneVia.Capture;

/// <summary>
/// A capturable window shown in the picker. `Width`/`Height` are the size
/// the window has right now.
/// </summary>
public sealed record WindowOption(nint Handle, string AppName, string Title, int Width, int Height)
{
    /// <summary>The picker's line: the app name and the window title.</summary>
    public string Label => AppName + " — " + Title;

    public override string ToString() => Label;
}

/// <summary>
/// What a share captures. Two kinds: a whole display, or one window.
/// </summary>
public abstract record CaptureSource
{
    /// <summary>A whole display, by its device name.</summary>
    public sealed record Display(string DeviceName) : CaptureSource;

    /// <summary>One window, by its HWND.</summary>
    public sealed record Window(nint Handle) : CaptureSource;
}

/// <summary>Display and window enumeration for the picker, plus the app's own
/// window classification (what counts as a real, capturable window).</summary>
public static class CaptureSources
{
    /// <summary>
    /// The attached displays, the main one first, then left to right.
    /// </summary>
    public static List<DisplayOption> Displays()
    {
        // Monitor handle paired with its info, kept only when GetMonitorInfo succeeds.
        var monitors = new List<(nint hmon, Native.MONITORINFOEX info)>();
        Native.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero,
            (nint monitor, nint hdc, ref Native.RECT rect, nint data) =>
            {
                // cbSize must be the size of the extended struct, or GetMonitorInfo does not fill
                // szDevice.
                var info = new Native.MONITORINFOEX { cbSize = Marshal.SizeOf<Native.MONITORINFOEX>() };
                if (Native.GetMonitorInfo(monitor, ref info))
                    monitors.Add((monitor, info));
                // Returning true keeps the enumeration going; a monitor whose info can't be read
                // is simply left out.
                return true;
            }, IntPtr.Zero);

        // Flag bit 1 marks the primary monitor; descending on that bool puts it first, so "Display
        // 1" is always the main display.
        return monitors.OrderByDescending(m => (m.info.dwFlags & 1u) != 0).ThenBy(m => m.info.rcMonitor.Left)
            .Select((m, i) => new DisplayOption(
                m.hmon, m.info.szDevice,
                $"Display {i + 1}" + ((m.info.dwFlags & 1u) != 0 ? " — Main" : ""),
                $"{m.info.rcMonitor.Width} × {m.info.rcMonitor.Height}"))
            .ToList();
    }

    /// <summary>
    /// Real windows: top-level, visible, not cloaked, not tool or owned windows,
    /// and at least 80 × 60 unless minimized. Our own process is excluded.
    /// </summary>
    public static List<WindowOption> Windows()
    {
        var myPid = (uint)Environment.ProcessId;
        var handles = new List<nint>();
        Native.EnumWindows((hwnd, _) => { handles.Add(hwnd); return true; }, IntPtr.Zero);

        // Looking up a name opens the process, and many windows share one process.
        var names = new Dictionary<uint, string>();   // app name, cached per process id
        var windows = new List<WindowOption>();

        foreach (var h in handles)
        {
            if (!Native.IsWindowVisible(h) || Native.GetWindow(h, Native.GW_OWNER) != IntPtr.Zero)
                continue;
            if ((Native.GetWindowLongPtr(h, Native.GWL_EXSTYLE) & Native.WS_EX_TOOLWINDOW) != 0)
                continue;
            // A zero result means the attribute was read; if the call fails the window is kept.
            if (Native.DwmGetWindowAttribute(h, Native.DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0)
                continue;                       // UWP / other-desktop windows
            var title = Native.WindowTitle(h);
            if (string.IsNullOrWhiteSpace(title))
                continue;
            Native.GetWindowThreadProcessId(h, out var pid);
            if (pid == myPid)
                continue;                       // the feed is our own UI — never capture it back

            // The visible frame bounds, falling back to the window rect.
            if (Native.DwmGetWindowAttribute(h, Native.DWMWA_EXTENDED_FRAME_BOUNDS,
                    out Native.RECT r, Marshal.SizeOf<Native.RECT>()) != 0)
                Native.GetWindowRect(h, out r);
            // Minimized windows report tiny off-screen bounds, so the size filter applies only to
            // restored windows.
            if (!Native.IsIconic(h) && (r.Width < 80 || r.Height < 60))
                continue;                       // helper / tooltip noise — but minimized windows always show

            // The desktop itself (Explorer's "Program Manager" window) is not an application window.
            if (!names.TryGetValue(pid, out var appName))
            {
                appName = AppName(pid);
                names[pid] = appName;
            }
            // The `or` pattern binds inside `is`, so this reads (Explorer or explorer) and
            // "Program Manager".
            if (appName is "Windows Explorer" or "explorer" && title is "Program Manager")
                continue;

            // Clamped to at least 1, so a minimized window's size is never zero or negative.
            windows.Add(new WindowOption(h, appName, title,
                Math.Max(r.Width, 1), Math.Max(r.Height, 1)));
        }

        // Sorted for the picker by app name, then title, ignoring case in the current culture.
        return windows.OrderBy(w => w.AppName, StringComparer.CurrentCultureIgnoreCase)
                      .ThenBy(w => w.Title, StringComparer.CurrentCultureIgnoreCase)
                      .ToList();
    }

    /// <summary>The running process's self-declared name (`FileDescription`) — `"Discord"`
    /// rather than the exe's `"Discord.exe"` — falling back to the process name itself.</summary>
    private static string AppName(uint pid)
    {
        try
        {
            using var process = Process.GetProcessById((int)pid);
            try
            {
                // MainModule throws for processes we lack access to, so this has its own catch.
                var description = process.MainModule?.FileVersionInfo.FileDescription;
                if (!string.IsNullOrWhiteSpace(description))
                    return description.Trim();
            }
            catch
            {
                // A process we can't read out of, or it's gone — fall through to the name.
            }
            return process.ProcessName;
        }
        catch
        {
            // GetProcessById throws when the process has already exited.
            return "App";
        }
    }
}
