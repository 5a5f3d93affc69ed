using System.Runtime.InteropServices;
using System.Windows.Interop;
using MelneVia.Casting;

namespace MelneVia.Shortcuts;

/// <summary>
/// Ctrl+Alt shortcuts that work from any app, registered for one window. A key
/// another app already holds is left out and logged.
/// </summary>
public sealed class GlobalHotkeys : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_NOREPEAT = 0x4000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    private readonly HwndSource _source;
    private readonly Dictionary<int, Action> _actions = new();
    private int _nextId = 1;

    public GlobalHotkeys(HwndSource source)
    {
        _source = source;
        _source.AddHook(WndProc);
    }

    public void Register(uint vk, string name, Action action)
    {
        int id = _nextId++;
        if (!RegisterHotKey(_source.Handle, id, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, vk))
        {
            VirtualCamera.Log($"Ctrl+Alt+{name} is taken by another app (error {Marshal.GetLastWin32Error()}).");
            return;
        }
        _actions[id] = action;
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && _actions.TryGetValue((int)wParam, out var action))
        {
            handled = true;
            action();
        }
        return 0;
    }

    public void Dispose()
    {
        foreach (var id in _actions.Keys) UnregisterHotKey(_source.Handle, id);
        _actions.Clear();
        _source.RemoveHook(WndProc);
    }
}
