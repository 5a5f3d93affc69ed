/*
 * Code-behind for the main WPF window. It mirrors an AppModel into the controls, shows a shared
 * preview bitmap, and lets the user drag and resize the overlay and shared windows directly on
 * that preview. Model changes arrive through OnModelChanged, which moves them onto the UI thread
 * and calls the matching Refresh method. Each Refresh rebuilds or re-ticks controls inside
 * Guarded, so the controls' own event handlers do not write the values back. Output frames come
 * from OutputUpdated on any thread, and at most one queued UpdatePreview copies the latest frame
 * into Frame, which OutputWindow shows as well. Global hotkeys, saved bounds and screen-capture
 * exclusion are set up once the window handle exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using GaldaNex.Core;
using MelneVia.Casting;
using MelneVia.Capture;
using MelneVia.Interop;
using MelneVia.Shortcuts;
using SkiaSharp;

namespace MelneVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// The output canvas size that all layout maths works in. Preview positions, drag rects, the
    /// ghost and the corner handles are all in these canvas units, and on-screen sizes are divided
    /// by PreviewScale so they stay constant.
    /// </summary>
    static readonly SKSize Canvas = OverlayLayout.OutputSize;
    /// <summary>
    /// Position fractions within this distance of 0, 0.5 or 1 snap to that value while moving. For
    /// example, 0.47 becomes 0.5, but 0.44 is left as it is.
    /// </summary>
    const float Magnetism = 0.06f;
    /// <summary>
    /// Radius in screen pixels within which a press grabs a corner rather than the body. BeginDrag
    /// divides it by PreviewScale, so at scale 0.5 it covers 36 canvas units.
    /// </summary>
    const double CornerGrab = 18;
    /// <summary>
    /// The first entry of the add-window list. It is a string rather than a WindowOption, so
    /// OnAddWindowPicked ignores it, and resetting SelectedIndex to 0 adds nothing.
    /// </summary>
    const string AddWindowPrompt = "Add a window…";

    /// <summary>The one frame every preview shares.</summary>
    public WriteableBitmap Frame { get; } = new(1280, 720, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);

    /// <summary>
    /// The single source of state. Every control reads from it in the Refresh methods and writes to
    /// it in the event handlers.
    /// </summary>
    readonly AppModel _model;
    /// <summary>
    /// Created in OnSourceInitialized because registration needs the window's message source. It is
    /// disposed and cleared only on a real close.
    /// </summary>
    GlobalHotkeys? _hotkeys;
    /// <summary>
    /// Null whenever no output window exists. The Closed handler set in ToggleOutputWindow sets it
    /// back to null however the window gets closed.
    /// </summary>
    OutputWindow? _output;
    /// <summary>
    /// Each option maps to its button so RefreshSettings can tick the one matching the model
    /// without rebuilding the pickers.
    /// </summary>
    readonly Dictionary<LayoutMode, RadioButton> _layoutButtons = new();
    readonly Dictionary<OverlayShape, RadioButton> _shapeButtons = new();
    readonly Dictionary<OverlaySize, RadioButton> _sizeButtons = new();
    /// <summary>
    /// Each snap button keeps its x and y fractions so RefreshSettings can compare them exactly
    /// with Settings.PositionX and PositionY.
    /// </summary>
    readonly List<(RadioButton button, float x, float y)> _snapButtons = new();

    // Preview updates may arrive from either compositor. The shared frame handles
    // the latest-frame timing; this flag only collapses one UI-thread redraw.
    int _previewPending;

    /// <summary>True while the controls mirror the model, so their events ignore themselves.</summary>
    bool _updating;

    // Dragging from the preview: grab the shape itself to move it, or one of its corners to
    // resize it. Shared windows and the overlay both drag; a ghost shows where your
    // drop will land before you let go.
    bool _hiddenToTrayNoticeShown;
    /// <summary>
    /// How much of the monitor's work area SizeTo fills: a quarter (half width and half height), a
    /// half (half width, full height) or all of it.
    /// </summary>
    enum Portion { Quarter, Half, Full }
    /// <summary>
    /// Device name of the last display shared. OnShareTabChanged uses it to return to that display
    /// when the user switches back from the window tab.
    /// </summary>
    string? _lastDisplay;
    /// <summary>
    /// Where the left press landed, in canvas units. It is non-null only between mouse down and
    /// losing capture, and mouse moves are ignored without it.
    /// </summary>
    Point? _pressAt;
    /// <summary>
    /// Stays null until the pointer has moved far enough to count as a drag. While it is set,
    /// corner handles are hidden and model refreshes skip redrawing them.
    /// </summary>
    Drag? _drag;
    /// <summary>
    /// Outline of the drop position on HandleLayer. ShowGhost creates it on first use, and
    /// OnPreviewLostCapture removes it.
    /// </summary>
    Border? _ghost;
    /// <summary>
    /// A snapshot taken when the drag starts. Window is null for the overlay and holds the shared
    /// window id otherwise. Rect and Fraction are the starting geometry, so every move is computed
    /// from the start rather than piling up. Corner is null for a move; for a resize it holds signs
    /// of ±1, where X = 1 means the right edge and Y = 1 means the bottom edge.
    /// </summary>
    sealed record Drag(long? Window, SKRect Rect, float Fraction, (float X, float Y)? Corner);

    /// <summary>
    /// Order matters here. InitializeComponent must run before any named element is touched.
    /// BuildPickers must create the buttons before RefreshAll, because RefreshSettings only ticks
    /// existing buttons. The handlers are attached before the first refresh so no change is missed.
    /// </summary>
    public MainWindow(AppModel model)
    {
        _model = model;
        InitializeComponent();
        PreviewImage.Source = Frame;
        Cast.Attach(model);
        BuildPickers();

        model.PropertyChanged += OnModelChanged;
        model.OutputUpdated += OnOutputUpdated;
        SourceInitialized += OnSourceInitialized;
        // Every activation re-reads permissions, so returning from system settings updates the
        // camera row.
        Activated += (_, _) => _model.RefreshPermissions();
        Closing += OnClosing;
        // Handle size and position depend on PreviewScale, which follows the frame's width, so
        // they are redrawn on resize.
        PreviewFrame.SizeChanged += (_, _) => RefreshHandles();
        ApplyGlass();
        RefreshAll();
    }

    /// <summary>
    /// Calling Show alone would leave a minimized window minimized, so the window is restored to
    /// Normal before Activate brings it forward.
    /// </summary>
    public void ShowAndActivate()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Runs once the native handle exists. The title bar, the saved placement, the capture affinity
    /// and the hotkeys all need that handle.
    /// </summary>
    void OnSourceInitialized(object? sender, EventArgs e)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        Native.UseDarkTitleBar(hwnd);
        RestoreSavedBounds();
        UpdateCaptureExclusion();

        // The hotkeys hook this window's message source. The string argument is the key's label,
        // and the callback runs when the shortcut fires.
        _hotkeys = new GlobalHotkeys((HwndSource)HwndSource.FromHwnd(hwnd));
        _hotkeys.Register(Native.VK_S, "S", _model.Swap);
        _hotkeys.Register(Native.VK_F, "F", _model.ToggleFullScreen);
        _hotkeys.Register(Native.VK_C, "C", _model.ToggleFullCamera);
        _hotkeys.Register(Native.VK_O, "O", _model.CycleShape);
        _hotkeys.Register(Native.VK_H, "H", _model.ToggleOverlay);
        _hotkeys.Register(Native.VK_V, "V", () => { _ = _model.ToggleCastAsync(); });
        _hotkeys.Register(Native.VK_W, "W", ToggleOutputWindow);
        // Keys 1 to 3 select display indexes 0 to 2. The loop variable is copied into display
        // because a for loop shares one variable, so capturing i directly would give every
        // callback the value 3.
        for (int i = 0; i < 3; i++)
        {
            int display = i;
            _hotkeys.Register(Native.VK_1 + (uint)i, $"{display + 1}", () => _model.SelectDisplay(display));
        }
    }

    /// <summary>
    /// When the app is already quitting, the close goes ahead untouched. Otherwise the bounds are
    /// saved, and the close is always cancelled. While casting, the window only hides, and the tray
    /// notice appears once per run. Otherwise the hotkeys and the output window are torn down and
    /// shutdown is handed to the app's Quit.
    /// </summary>
    void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (((App)Application.Current).Quitting) return;
        SaveBounds();

        if (_model.CastState == CastState.Casting)
        {
            // Don't yank the camera out from under a live call. The tray keeps going until
            // the user quits from the tray menu.
            e.Cancel = true;
            Hide();
            if (!_hiddenToTrayNoticeShown)
            {
                _hiddenToTrayNoticeShown = true;
                TrayIcon.Current?.Notify(
                    "Still casting",
                    "MelneVia is still running in the tray so your call keeps its camera.");
            }
            return;
        }

        // This window's close is cancelled even when not casting. The app-wide Quit carries out
        // the shutdown instead.
        e.Cancel = true;
        _hotkeys?.Dispose();
        _hotkeys = null;
        _output?.Close();
        ((App)Application.Current).Quit();
    }

    // Window placement across restarts.

    void RestoreSavedBounds()
    {
        // Bounds are stored as left, top, width and height. A null array, or one of any other
        // length, is ignored and the window keeps its default placement.
        var bounds = _model.WindowBounds;
        if (bounds is null || bounds.Length != 4) return;

        var saved = new Rect(bounds[0], bounds[1], bounds[2], bounds[3]);
        var virtualScreen = new Rect(SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth,
            SystemParameters.VirtualScreenHeight);
        if (!virtualScreen.IntersectsWith(saved)) return;   // the monitors moved on
        // A saved size smaller than the window's minimum is rejected rather than stretched.
        if (saved.Width < MinWidth || saved.Height < MinHeight) return;

        // Without Manual, WPF would replace the restored Left and Top with its own startup
        // placement.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = saved.Left;
        Top = saved.Top;
        Width = saved.Width;
        Height = saved.Height;
    }

    void SaveBounds()
    {
        // When maximized or minimized, the live Left, Top, Width and Height describe that state.
        // RestoreBounds gives the normal-state rect instead, so the next launch reopens at a
        // normal size. An empty or zero-size rect is not saved.
        var rect = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        if (rect.Width <= 0 || rect.Height <= 0) return;
        _model.WindowBounds = [rect.Left, rect.Top, rect.Width, rect.Height];
    }

    /// <summary>Keep this window off the shared call when a full-screen share would show it.</summary>
    void UpdateCaptureExclusion()
    {
        // Before the handle exists there is nothing to set, so OnSourceInitialized calls this
        // again. Only a whole-display source excludes this window from capture, so the window does
        // not appear inside its own screen share. A window source, or none, clears the exclusion.
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        bool sharingAScreen = _model.SelectedSource is CaptureSource.Display;
        Native.SetWindowDisplayAffinity(hwnd, sharingAScreen ? Native.WDA_EXCLUDEFROMCAPTURE : Native.WDA_NONE);
    }

    // Sizing, a quick way to park this window beside a call.

    void SizeTo(Portion portion)
    {
        // Works in physical pixels through Win32, on the monitor nearest the window. It uses that
        // monitor's work area, so the result stays clear of the taskbar.
        var hwnd = new WindowInteropHelper(this).Handle;
        if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;

        Native.RECT work = Native.MonitorInfo(Native.MonitorFromWindow(hwnd, Native.MONITOR_DEFAULTTONEAREST)).rcWork;
        Native.GetWindowRect(hwnd, out var now);
        // Keep half and quarter sizes tied to the half or quarter currently under us.
        bool left = (now.Left + now.Right) / 2 < (work.Left + work.Right) / 2;
        // Which half the window's centre sits in picks the side. For example, with a work area
        // from 0 to 1920 and a window centred at 1500, left is false, so Half gives x = 960 and w
        // = 960.
        bool top = (now.Top + now.Bottom) / 2 < (work.Top + work.Bottom) / 2;
        int halfX = work.Left + work.Width / 2;
        int halfY = work.Top + work.Height / 2;

        // The starting values are the whole work area, which is what Full uses unchanged.
        int w = work.Width, h = work.Height, x = work.Left, y = work.Top;
        switch (portion)
        {
            case Portion.Half: w = work.Width / 2; x = left ? work.Left : halfX; break;
            case Portion.Quarter: w = work.Width / 2; h = work.Height / 2; x = left ? work.Left : halfX; y = top ? work.Top : halfY; break;
        }

        // MinWidth and MinHeight are device-independent units, so they are scaled by DPI/96 into
        // pixels. For example, at 144 DPI the scale is 1.5, and a MinWidth of 800 becomes 1200
        // pixels.
        double scale = Native.GetDpiForWindow(hwnd) / 96.0;
        w = Math.Max(w, (int)Math.Ceiling(MinWidth * scale));
        h = Math.Max(h, (int)Math.Ceiling(MinHeight * scale));
        // If the minimum made the window wider or taller than the chosen slot, it is shifted left
        // or up so its right and bottom edges stay inside the work area.
        x = Math.Min(x, work.Right - w);
        y = Math.Min(y, work.Bottom - h);

        // SWP_NOZORDER means HWND_TOP is ignored, so only the position and size change. The new
        // placement is then saved for the next launch.
        Native.SetWindowPos(hwnd, Native.HWND_TOP, x, y, w, h, Native.SWP_NOZORDER);
        SaveBounds();
        Activate();
    }

    void OnSizeQuarter(object sender, RoutedEventArgs e) => SizeTo(Portion.Quarter);
    void OnSizeHalf(object sender, RoutedEventArgs e) => SizeTo(Portion.Half);
    void OnSizeFull(object sender, RoutedEventArgs e) => SizeTo(Portion.Full);

    // The preview.

    void OnOutputUpdated()
    {
        // Exchange returns the old flag. If it was already 1, a redraw is queued and will read the
        // newest frame anyway, so this notification is dropped. However fast frames arrive, at
        // most one redraw waits on the dispatcher.
        if (Interlocked.Exchange(ref _previewPending, 1) == 1) return;

        Dispatcher.BeginInvoke(UpdatePreview, System.Windows.Threading.DispatcherPriority.Render);
    }

    void UpdatePreview()
    {
        // Reset before reading. Anything published afterwards schedules a fresh pass.
        Interlocked.Exchange(ref _previewPending, 0);

        // Both this window and the output window show the same Frame, so the copy is skipped only
        // when neither is visible.
        if (!IsVisible && _output?.IsVisible != true) return;
        // Acquire returns null when no frame is ready. Release sits in a finally block so it
        // always pairs with a successful Acquire, even if WritePixels throws.
        var frame = _model.Output.Acquire();
        if (frame is null) return;

        try
        {
            Frame.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height),
                frame.Pixels, frame.Stride, 0);
        }
        finally
        {
            _model.Output.Release();
        }
        // The waiting placeholder disappears once the first frame has been drawn.
        Waiting.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Screen pixels per canvas unit. For example, a frame 643 pixels wide gives 640 / 1280 = 0.5.
    /// The floor of 1 keeps the scale above zero before layout, when ActualWidth is still 0.
    /// </summary>
    double PreviewScale => Math.Max(PreviewFrame.ActualWidth - 3, 1) / 1280;

    /// <summary>Everything you can grab, topmost last so clicks reach what you see on top.</summary>
    List<(long? Window, SKRect Rect)> Targets()
    {
        // Shared windows are listed in reverse model order, and the overlay comes last. Each
        // appears only while its setting says it is shown. BeginDrag's corner search follows this
        // order, and its body search takes the first shared window that contains the point.
        var found = new List<(long?, SKRect)>();
        var settings = _model.Settings;
        if (settings.ShowsSharedWindows)
            foreach (var window in _model.SharedWindows.Reverse())
                found.Add((window.Id, OverlayLayout.RectFor(window, Canvas)));
        if (settings.ShowsOverlay)
            found.Add((null, OverlayLayout.OverlayRect(settings, Canvas)));
        return found;
    }

    /// <summary>
    /// Order is top-left, top-right, bottom-left, bottom-right. BeginDrag compares each corner with
    /// the rect's centre to work out its signs.
    /// </summary>
    static SKPoint[] Corners(SKRect r) =>
        [new(r.Left, r.Top), new(r.Right, r.Top), new(r.Left, r.Bottom), new(r.Right, r.Bottom)];

    /// <summary>
    /// A press only records the point and captures the mouse. Capture keeps moves and the release
    /// reaching the surface even outside it, and no drag starts yet.
    /// </summary>
    void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        _pressAt = e.GetPosition(PreviewSurface);
        PreviewSurface.CaptureMouse();
    }

    void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Moves count only after a press on this surface and while the left button is still held.
        if (_pressAt is not { } press || e.LeftButton != MouseButtonState.Pressed) return;
        var now = e.GetPosition(PreviewSurface);
        double scale = PreviewScale;

        if (_drag is null)
        {
            var drift = now - press;
            // drift is in canvas units, and multiplying by the scale gives screen pixels. Anything
            // under 2 pixels is treated as a click rather than a drag.
            if (drift.Length * scale < 2) return;
            // The hit test uses the press point, not the current one, so the shape under where the
            // press started is the one that moves.
            _drag = BeginDrag(new SKPoint((float)press.X, (float)press.Y), scale);
            if (_drag is null) return;
            // A grabbed shared window is raised first. RefreshHandles then clears the corner dots,
            // because _drag is now set.
            if (_drag.Window is { } raisedWindow) _model.BringToFront(raisedWindow);
            RefreshHandles();
        }
        // The total offset from the press is applied to the snapshot rect each time, so small
        // moves never accumulate rounding.
        var total = new Vector(now.X - press.X, now.Y - press.Y);
        if (_drag.Corner is { } corner) ResizeDrag(_drag, corner, total);
        else MoveDrag(_drag, total);
    }

    /// <summary>
    /// Releasing capture raises LostMouseCapture. Every way a drag can end, including capture being
    /// taken away, goes through that one cleanup.
    /// </summary>
    void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        => PreviewSurface.ReleaseMouseCapture();

    /// <summary>
    /// The model was already updated on each move, so there is nothing to commit here. The handler
    /// only clears the drag state and the ghost, then redraws the handles.
    /// </summary>
    void OnPreviewLostCapture(object sender, MouseEventArgs e)
    {
        _pressAt = null;
        _drag = null;
        if (_ghost is not null) { HandleLayer.Children.Remove(_ghost); _ghost = null; }
        RefreshHandles();
    }

    /// <summary>
    /// Corners win over bodies. The grab radius is converted to canvas units, and the first corner
    /// closer than that radius starts a resize. For example, at scale 0.5 the radius is 36 units. A
    /// press at (402, 300) near the top-right corner (400, 300) of a rect spanning 100 to 400 gives
    /// Corner (1, -1).
    /// </summary>
    Drag? BeginDrag(SKPoint p, double scale)
    {
        var shapes = Targets();
        double grab = CornerGrab / scale;
        foreach (var (window, r) in shapes)
            foreach (var c in Corners(r))
                if (Math.Sqrt((c.X - p.X) * (c.X - p.X) + (c.Y - p.Y) * (c.Y - p.Y)) < grab)
                    return new Drag(window, r, FractionOf(window),
                        (c.X > r.MidX ? 1 : -1, c.Y > r.MidY ? 1 : -1));

        // With no corner hit, the body of a shared window under the press is grabbed. Failing
        // that, the overlay is grabbed if shown, so a press anywhere else moves the overlay.
        var under = shapes.FirstOrDefault(t => t.Window is not null && t.Rect.Contains(p));
        if (under.Window is null) under = shapes.FirstOrDefault(t => t.Window is null);
        // A default tuple means neither a shared window nor the overlay is available, so no drag
        // starts.
        return under == default ? null : new Drag(under.Window, under.Rect, FractionOf(under.Window), null);
    }

    /// <summary>
    /// A shared window's own width fraction, or 0.32 when its id is no longer in the list. The
    /// overlay uses the settings' width fraction.
    /// </summary>
    float FractionOf(long? window) => window is { } id
        ? _model.SharedWindows.FirstOrDefault(w => w.Id == id)?.WidthFraction ?? 0.32f
        : _model.Settings.WidthFraction;

    /// <summary>
    /// Canvas size a shape would have at this fraction. It is computed on a copy of the settings or
    /// of the shared window, so the model is untouched. It returns null when the shared window has
    /// gone, and callers then stop.
    /// </summary>
    SKSize? SizeOf(long? window, float fraction)
    {
        if (window is not { } id)
            return OverlayLayout.ShapeFor(_model.Settings with { CustomWidthFraction = fraction }, Canvas).Size;
        var shared = _model.SharedWindows.FirstOrDefault(x => x.Id == id);
        return shared is null ? null : OverlayLayout.SizeFor(shared with { WidthFraction = fraction }, Canvas);
    }

    /// <summary>
    /// The new top-left is the start position plus the total offset. Moves pass no fraction and
    /// snap to the magnetic lines.
    /// </summary>
    void MoveDrag(Drag d, Vector t)
    {
        var topLeft = new SKPoint(d.Rect.Left + (float)t.X, d.Rect.Top + (float)t.Y);
        Apply(d.Window, null, topLeft, magnetise: true);
    }

    /// <summary>
    /// The corner signs turn the offset into growth. Dragging a right corner right, or a left
    /// corner left, gives a positive term. The larger of the width and height ratios wins, and the
    /// height then comes from SizeOf, so the shape keeps its proportions. For example, with width
    /// 400 and fraction 0.32, dragging the right corner 100 units gives 500 / 400 = 1.25, so the
    /// fraction becomes 0.4. The result is clamped to 0.12 to 0.75.
    /// </summary>
    void ResizeDrag(Drag d, (float X, float Y) corner, Vector t)
    {
        double grow = Math.Max(
            (d.Rect.Width + corner.X * t.X) / d.Rect.Width,
            (d.Rect.Height + corner.Y * t.Y) / d.Rect.Height);
        float fraction = (float)Math.Clamp(d.Fraction * grow, 0.12, 0.75);
        if (SizeOf(d.Window, fraction) is not { } size) return;

        // The opposite corner is the anchor, so the shape stretches from where it was.
        float left = corner.X > 0 ? d.Rect.Left : d.Rect.Right - size.Width;
        float top = corner.Y > 0 ? d.Rect.Top : d.Rect.Bottom - size.Height;
        // Resizes skip magnetism so the anchored corner does not jump.
        Apply(d.Window, fraction, new SKPoint(left, top), magnetise: false);
    }

    /// <summary>
    /// OverlayLayout.Position turns the canvas top-left into normalised position fractions. The
    /// ghost is drawn from those same fractions, so it matches what the model gets. A shared window
    /// goes to UpdateSharedWindow with the fraction, or null on a move. The overlay goes to Resize
    /// when a fraction is given, and to Snap otherwise.
    /// </summary>
    void Apply(long? window, float? fraction, SKPoint topLeft, bool magnetise)
    {
        if (SizeOf(window, fraction ?? FractionOf(window)) is not { } size) return;
        var (nx, ny) = OverlayLayout.Position(topLeft, size, Canvas);
        // Each axis snaps on its own, so a shape can lock horizontally while moving freely
        // vertically.
        if (magnetise) { nx = Magnetised(nx); ny = Magnetised(ny); }

        ShowGhost(OverlayLayout.Rect(size, nx, ny, Canvas));

        switch (window, fraction)
        {
            case ({ } id, _): _model.UpdateSharedWindow(id, fraction, nx, ny); break;
            case (_, { } f): _model.Resize(f, nx, ny); break;
            default: _model.Snap(nx, ny); break;
        }
    }

    /// <summary>
    /// Returns the first target within Magnetism. For example, 0.53 becomes 0.5 and 0.97 becomes 1.
    /// Values near no target pass through unchanged.
    /// </summary>
    static float Magnetised(float v)
    {
        foreach (var target in new[] { 0f, 0.5f, 1f })
            if (Math.Abs(v - target) < Magnetism) return target;
        return v;
    }

    /// <summary>Shows where a drag will drop the shape before you let go.</summary>
    void ShowGhost(SKRect r)
    {
        // The ghost takes its size and position in canvas units. Its border and corner radius are
        // divided by the scale, so they look like 2 and 10 pixels on screen.
        double scale = PreviewScale;
        if (_ghost is null)
        {
            _ghost = new Border { BorderBrush = (System.Windows.Media.Brush)FindResource("Lime") };
            HandleLayer.Children.Add(_ghost);
        }
        _ghost.BorderThickness = new Thickness(2 / scale);
        _ghost.CornerRadius = new CornerRadius(10 / scale);
        _ghost.Width = r.Width;
        _ghost.Height = r.Height;
        System.Windows.Controls.Canvas.SetLeft(_ghost, r.Left);
        System.Windows.Controls.Canvas.SetTop(_ghost, r.Top);
    }

    /// <summary>Marks what can be dragged.</summary>
    void RefreshHandles()
    {
        // Only the ellipses are removed, so a ghost Border on the same layer survives. The hint is
        // scaled inversely so its text keeps its size.
        foreach (var e in HandleLayer.Children.OfType<System.Windows.Shapes.Ellipse>().ToList())
            HandleLayer.Children.Remove(e);

        double scale = PreviewScale;
        DragHint.LayoutTransform = new System.Windows.Media.ScaleTransform(1 / scale, 1 / scale);
        DragHint.Margin = new Thickness(14 / scale);

        // No dots are shown during a drag. With nothing grabbable, the list is empty and the hint
        // hides too.
        var corners = _drag is null
            ? Targets().SelectMany(t => Corners(t.Rect)).ToList()
            : [];

        DragHint.Visibility = corners.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Each dot is 10 screen pixels, centred on its corner by offsetting half its size.
        double size = 10 / scale;
        foreach (var c in corners)
        {
            var handle = new System.Windows.Shapes.Ellipse
            {
                Width = size,
                Height = size,
                Fill = (System.Windows.Media.Brush)FindResource("Lime"),
                Stroke = (System.Windows.Media.Brush)FindResource("Ink"),
                StrokeThickness = 1.5 / scale,
            };
            System.Windows.Controls.Canvas.SetLeft(handle, c.X - size / 2);
            System.Windows.Controls.Canvas.SetTop(handle, c.Y - size / 2);
            HandleLayer.Children.Add(handle);
        }
    }

    // Keeping the interface in step with the model.

    void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The model can raise changes from other threads, so the event is re-posted to the
        // dispatcher and handled there. During a drag, the model changes on every move, so handle
        // redraws are skipped to keep the dots hidden.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnModelChanged(sender, e)); return; }

        switch (e.PropertyName)
        {
            case nameof(AppModel.Settings): RefreshSettings(); if (_drag is null) RefreshHandles(); break;
            case nameof(AppModel.SharedWindows):
            case nameof(AppModel.CanAddSharedWindow): RefreshSharedWindows(); if (_drag is null) RefreshHandles(); break;
            case nameof(AppModel.Displays):
            case nameof(AppModel.SelectedSource):
            // A change of source can switch between screen and window sharing, so the capture
            // exclusion is updated too.
            case nameof(AppModel.Windows): RefreshSources(); UpdateCaptureExclusion(); break;
            case nameof(AppModel.Cameras):
            case nameof(AppModel.SelectedCameraId): RefreshCameras(); break;
            case nameof(AppModel.Presets): RefreshPresets(); break;
            case nameof(AppModel.StatusMessage): RefreshStatus(); break;
            case nameof(AppModel.CameraAllowed):
            case nameof(AppModel.CastState):
            case nameof(AppModel.CastMessage):
                // Cast state and camera permission feed both the status line and the permission
                // rows.
                RefreshCastStatus(); RefreshPermissionRows(); break;
            case nameof(AppModel.Glass): ApplyGlass(); break;
        }
    }

    /// <summary>
    /// Called once from the constructor, after the pickers exist, to bring every part of the window
    /// in line with the model.
    /// </summary>
    void RefreshAll()
    {
        RefreshSettings();
        RefreshSources();
        RefreshSharedWindows();
        RefreshCameras();
        RefreshPresets();
        RefreshStatus();
        RefreshCastStatus();
        RefreshPermissionRows();
        RefreshHandles();
    }

    /// <summary>
    /// _updating is set while a refresh assigns control values. Checked and SelectionChanged
    /// handlers that test it then ignore the change instead of writing it back to the model. The
    /// finally block clears it even if the update throws.
    /// </summary>
    void Guarded(Action update)
    {
        _updating = true;
        try { update(); }
        finally { _updating = false; }
    }

    /// <summary>Builds the option buttons once; RefreshSettings only updates which is chosen.</summary>
    void BuildPickers()
    {
        // Each handler captures its foreach variable, which is a fresh copy per iteration. Checked
        // fires only when a button becomes checked, and it replaces Settings with a modified copy.
        foreach (var mode in LayoutModeInfo.All)
        {
            var button = new RadioButton { Style = (Style)FindResource("Segment"), Content = LayoutModeInfo.Label(mode), GroupName = "Layout" };
            button.Checked += (_, _) => { if (!_updating) _model.Settings = _model.Settings with { Mode = mode }; };
            _layoutButtons[mode] = button;
            LayoutPicker.Children.Add(button);
        }

        foreach (var shape in Enum.GetValues<OverlayShape>())
        {
            var button = new RadioButton { Style = (Style)FindResource("Tile"), GroupName = "Shape", Margin = new Thickness(4, 0, 4, 0), HorizontalContentAlignment = HorizontalAlignment.Center };
            button.Content = ShapeTile(shape);
            button.Checked += (_, _) => { if (!_updating) _model.Settings = _model.Settings with { Shape = shape }; };
            _shapeButtons[shape] = button;
            ShapePicker.Children.Add(button);
        }

        // The nine snap buttons are added row by row: top row left to right, then middle, then
        // bottom. This matches the grid's reading order.
        foreach (float y in new[] { 0f, 0.5f, 1f })
            foreach (float x in new[] { 0f, 0.5f, 1f })
            {
                var button = new RadioButton { Style = (Style)FindResource("Segment"), GroupName = "Snap", Height = 40 };
                var dot = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = (System.Windows.Media.Brush)FindResource("Muted") };
                button.Content = dot;
                button.ToolTip = SnapName(x, y);
                button.Checked += (_, _) => { if (!_updating) _model.Snap(x, y); };
                _snapButtons.Add((button, x, y));
                SnapGrid.Children.Add(button);
            }

        foreach (var size in Enum.GetValues<OverlaySize>())
        {
            var button = new RadioButton { Style = (Style)FindResource("Segment"), Content = size.ToString(), GroupName = "Size" };
            button.Checked += (_, _) => { if (!_updating) _model.Settings = _model.Settings.WithSize(size); };
            _sizeButtons[size] = button;
            SizePicker.Children.Add(button);
        }
    }

    /// <summary>The picker tile for one shape: a mini version of how it looks on screen.</summary>
    FrameworkElement ShapeTile(OverlayShape shape)
    {
        (double width, double height, double rounding) = shape switch
        {
            OverlayShape.Wide => (34, 20, 4),
            OverlayShape.Square => (24, 24, 4),
            OverlayShape.Circle => (24, 24, 12),
            _ => (18, 28, 4),
        };
        // Tile dimensions come from the switch above. Wide is 34 by 20, Square is 24 by 24, Circle
        // uses a 12 radius (half of 24) so it renders round, and any other shape gets a tall 18 by
        // 28 tile.
        var panel = new StackPanel
        {
            Children =
            {
                new Border
                {
                    Width = width,
                    Height = height,
                    CornerRadius = new CornerRadius(rounding),
                    BorderBrush = (System.Windows.Media.Brush)FindResource("Paper"),
                    BorderThickness = new Thickness(1.5),
                    Margin = new Thickness(0, 2, 0, 6),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                },
                new TextBlock { Text = shape.ToString(), FontSize = 11, HorizontalAlignment = System.Windows.HorizontalAlignment.Center },
            },
        };
        // A fixed height keeps tiles of different shapes aligned in the picker.
        return new Grid { Height = 56, Children = { panel } };
    }

    /// <summary>
    /// Builds the tooltip from the fractions. For example, (0, 0) gives "Top left", (1, 0.5) gives
    /// "Middle right", and (0.5, 0.5) is shortened to "Centre".
    /// </summary>
    static string SnapName(float x, float y)
    {
        string vertical = y == 0 ? "Top" : y == 0.5f ? "Middle" : "Bottom";
        string horizontal = x == 0 ? "left" : x == 0.5f ? "centre" : "right";
        return vertical == "Middle" && horizontal == "centre" ? "Centre" : $"{vertical} {horizontal}";
    }

    /// <summary>
    /// A size button shows as chosen only while no custom fraction is set, so after a corner resize
    /// none is ticked. Shape and size are disabled in full-frame modes, snap positions are disabled
    /// unless the overlay shows, and blur is disabled with its problem as the tooltip.
    /// </summary>
    void RefreshSettings()
    {
        Guarded(() =>
        {
            var settings = _model.Settings;
            foreach (var (mode, button) in _layoutButtons) button.IsChecked = settings.Mode == mode;
            foreach (var (shape, button) in _shapeButtons)
            {
                button.IsChecked = settings.Shape == shape;
                button.IsEnabled = !LayoutModeInfo.IsFullFrame(settings.Mode);
            }
            foreach (var (button, x, y) in _snapButtons)
            {
                button.IsChecked = settings.PositionX == x && settings.PositionY == y;
                button.IsEnabled = settings.ShowsOverlay;
            }
            foreach (var (size, button) in _sizeButtons)
            {
                button.IsChecked = settings.CustomWidthFraction is null && settings.Size == size;
                button.IsEnabled = !LayoutModeInfo.IsFullFrame(settings.Mode);
            }
            BlurToggle.IsChecked = settings.BlurCameraBackground;
            BlurToggle.IsEnabled = _model.BlurProblem is null;
            BlurToggle.ToolTip = _model.BlurProblem;
            MirrorCameraToggle.IsChecked = settings.MirrorCamera;
            MirrorScreenToggle.IsChecked = settings.MirrorScreen;
            ShowOverlayToggle.IsChecked = settings.OverlayVisible;
            SwapButton.IsEnabled = true;
        });
    }

    /// <summary>
    /// One handler serves all four toggles. It rebuilds all four flags from the toggles' current
    /// states in a single settings update.
    /// </summary>
    void OnToggleChanged(object sender, RoutedEventArgs e)
    {
        if (_updating) return;
        _model.Settings = _model.Settings with
        {
            BlurCameraBackground = BlurToggle.IsChecked == true,
            MirrorCamera = MirrorCameraToggle.IsChecked == true,
            MirrorScreen = MirrorScreenToggle.IsChecked == true,
            OverlayVisible = ShowOverlayToggle.IsChecked == true,
        };
    }

    // Screen and window sources.

    void RefreshSources()
    {
        // The window tab stays selected when no source is set but the user had picked that tab.
        // This keeps an empty window list from bouncing back to screens. The display tiles are
        // rebuilt on every call.
        Guarded(() =>
        {
            var source = _model.SelectedSource;
            bool sharingAWindow = source is CaptureSource.Window
                || (ShareWindowTab.IsChecked == true && source is null);
            ShareScreenTab.IsChecked = !sharingAWindow;
            ShareWindowTab.IsChecked = sharingAWindow;
            DisplayList.Visibility = sharingAWindow ? Visibility.Collapsed : Visibility.Visible;
            WindowPickerPanel.Visibility = sharingAWindow ? Visibility.Visible : Visibility.Collapsed;

            DisplayList.Children.Clear();
            foreach (var display in _model.Displays)
            {
                var text = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = display.Name, FontSize = 13, FontWeight = FontWeights.SemiBold },
                        new TextBlock { Text = display.Detail, FontSize = 11, Foreground = (System.Windows.Media.Brush)FindResource("Muted") },
                    },
                };
                var content = new DockPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "\uE7F4",
                            FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                            FontSize = CornerGrab,
                            Margin = new Thickness(2, 0, 12, 0),
                            VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        },
                        text,
                    },
                };
                var tile = new RadioButton
                {
                    Style = (Style)FindResource("Tile"),
                    GroupName = "Display",
                    Content = content,
                    IsChecked = source is CaptureSource.Display d && d.DeviceName == display.DeviceName,
                };
                // The device name is copied for the lambda. Picking a tile also records it as the
                // display to return to.
                string device = display.DeviceName;
                tile.Checked += (_, _) =>
                {
                    if (!_updating)
                    {
                        _lastDisplay = device;
                        _model.SelectedSource = new CaptureSource.Display(device);
                    }
                };
                DisplayList.Children.Add(tile);
            }
            // A display chosen by other means, such as a hotkey, is remembered as well.
            if (source is CaptureSource.Display current) _lastDisplay = current.DeviceName;

            WindowPicker.ItemsSource = _model.Windows;
            WindowPicker.DisplayMemberPath = "Label";
            // The selection is matched by handle against the current list. It clears when the
            // source is not a window or that window is gone.
            WindowPicker.SelectedItem = source is CaptureSource.Window w
                ? _model.Windows.FirstOrDefault(x => x.Handle == w.Handle) : null;
            WindowPicker.IsEnabled = _model.Windows.Count > 0;

            // The output display list is rebuilt with the same displays so its indexes stay in
            // step.
            RefreshOutputDisplays();
        });
    }

    /// <summary>
    /// Switching to windows refreshes the list and shares the first window. If there is none,
    /// RefreshSources redraws the empty picker while the window tab stays ticked. Switching back
    /// prefers the remembered display if it still exists, then the first one. With no displays,
    /// nothing changes.
    /// </summary>
    void OnShareTabChanged(object sender, RoutedEventArgs e)
    {
        if (_updating) return;
        if (ShareWindowTab.IsChecked == true)
        {
            _model.RefreshWindows();
            if (_model.Windows.Count > 0) _model.SelectedSource = new CaptureSource.Window(_model.Windows[0].Handle);
            else RefreshSources();   // nothing to pick yet, but say so
        }
        else
        {
            // Back to a screen: put them on the display they came from, or the first.
            string? device = _model.Displays.FirstOrDefault(d => d.DeviceName == _lastDisplay)?.DeviceName
                ?? _model.Displays.FirstOrDefault()?.DeviceName;
            if (device is not null) _model.SelectedSource = new CaptureSource.Display(device);
        }
    }

    /// <summary>
    /// Guarded refreshes set SelectedItem, and this check keeps those from selecting a new source.
    /// </summary>
    void OnWindowPicked(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || WindowPicker.SelectedItem is not WindowOption window) return;
        _model.SelectedSource = new CaptureSource.Window(window.Handle);
    }

    /// <summary>
    /// Only asks the model to reload. Its change events rebuild the lists through OnModelChanged.
    /// </summary>
    void OnRefreshSources(object sender, RoutedEventArgs e)
    {
        _model.RefreshDisplays();
        _model.RefreshWindows();
    }

    /// <summary>
    /// Rows are rebuilt from scratch. Each row captures its own id for the remove and mirror
    /// buttons, which are docked right so the title fills the rest and trims with an ellipsis.
    /// </summary>
    void RefreshSharedWindows()
    {
        Guarded(() =>
        {
            SharedWindowList.Children.Clear();
            foreach (var shared in _model.SharedWindows)
            {
                long id = shared.Id;
                var actions = new DockPanel
                {
                    Margin = new Thickness(0, 0, 0, 6),
                    Children =
                    {
                        new Button
                        {
                            Style = (Style)FindResource("IconButton"),
                            Content = "\uE711",
                            ToolTip = "Stop sharing this window",
                        }.Also(b => { DockPanel.SetDock(b, Dock.Right); b.Click += (_, _) => _model.RemoveSharedWindow(id); }),
                        new Button
                        {
                            Style = (Style)FindResource("IconButton"),
                            Content = "\uE8AB",
                            ToolTip = shared.Mirrored ? "Unmirror" : "Mirror",
                            Foreground = (System.Windows.Media.Brush)FindResource(shared.Mirrored ? "Lime" : "Muted"),
                        }.Also(b => { DockPanel.SetDock(b, Dock.Right); b.Click += (_, _) => _model.ToggleMirror(id); }),
                        new TextBlock
                        {
                            Text = shared.Title,
                            FontSize = 12,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            VerticalAlignment = System.Windows.VerticalAlignment.Center,
                            ToolTip = shared.Title,
                        }
                    },
                };
                SharedWindowList.Children.Add(new Border
                {
                    Background = (System.Windows.Media.Brush)FindResource("TileFill"),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 4, 4, 4),
                    Margin = new Thickness(0, 0, 0, 6),
                    Child = actions,
                });
            }
            // The add list depends on which windows are shared, so it is refreshed with the rows.
            RefreshAddWindowPicker();
        });
    }

    /// <summary>Other windows that can still be added, plus a prompt when there is room for more.</summary>
    void RefreshAddWindowPicker()
    {
        // The first item is either the prompt or a limit message. Candidates exclude the window
        // already used as the main source and any window whose handle matches a shared window's
        // id. When no more can be added, only the message shows and the picker is disabled.
        var items = new List<object> { _model.CanAddSharedWindow ? AddWindowPrompt : $"Up to {4} windows" };
        nint main = _model.SelectedSource is CaptureSource.Window current ? current.Handle : IntPtr.Zero;
        var candidates = _model.Windows
            .Where(w => w.Handle != main && _model.SharedWindows.All(s => s.Id != w.Handle))
            .ToList();
        if (_model.CanAddSharedWindow) items.AddRange(candidates);

        AddWindowPicker.ItemsSource = items;
        AddWindowPicker.DisplayMemberPath = null;
        AddWindowPicker.ItemTemplate = null;
        // Selecting the first string shows the prompt. Because it is not a WindowOption, this
        // selection adds nothing.
        AddWindowPicker.SelectedIndex = 0;
        AddWindowPicker.IsEnabled = _model.CanAddSharedWindow;
    }

    /// <summary>Reopening the list refreshes it, so a window you just added leaves this list.</summary>
    void OnAddWindowDropDown(object? sender, EventArgs e)
    {
        // Opening the list reloads windows from the model and rebuilds it, guarded so the reset
        // selection is not taken as a pick.
        _model.RefreshWindows();
        Guarded(RefreshAddWindowPicker);
    }

    void OnAddWindowPicked(object sender, SelectionChangedEventArgs e)
    {
        // After adding, the list is rebuilt so the added window leaves it and the picker returns
        // to the prompt.
        if (_updating || AddWindowPicker.SelectedItem is not WindowOption window) return;
        _model.AddSharedWindow(window);
        Guarded(RefreshAddWindowPicker);
    }

    // Presets.

    void RefreshPresets()
    {
        // Not guarded, because these are plain buttons with no checked state to echo back. The
        // remove button is added before apply because in a DockPanel the last child fills the
        // remaining space.
        PresetList.Children.Clear();
        foreach (var preset in _model.Presets)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var apply = new Button
            {
                Style = (Style)FindResource("QuietButton"),
                Content = preset.Name,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                ToolTip = "Switch to this look",
            };
            apply.Click += (_, _) => _model.ApplyPreset(preset);

            var remove = new Button { Style = (Style)FindResource("IconButton"), Content = "\uE74D", ToolTip = "Delete preset" };
            remove.Click += (_, _) => _model.DeletePreset(preset);
            DockPanel.SetDock(remove, Dock.Right);

            row.Children.Add(remove);
            row.Children.Add(apply);
            PresetList.Children.Add(row);
        }
    }

    /// <summary>
    /// Save is enabled only when the name has text other than whitespace.
    /// </summary>
    void OnPresetNameChanged(object sender, TextChangedEventArgs e)
        => SavePresetButton.IsEnabled = PresetName.Text.Trim().Length > 0;

    void OnPresetNameKey(object sender, KeyEventArgs e)
    {
        // Enter in the name box saves the same way the button does.
        if (e.Key == Key.Return) OnSavePreset(sender, e);
    }

    void OnSavePreset(object sender, RoutedEventArgs e)
    {
        // Whitespace-only names are rejected, but the untrimmed text is what the model receives.
        // The box is then cleared, which also disables the button.
        if (PresetName.Text.Trim().Length == 0) return;
        _model.SavePreset(PresetName.Text);
        PresetName.Text = "";
    }

    // The output window, and full-screen on another display.

    void OnToggleOutputWindow(object sender, RoutedEventArgs e) => ToggleOutputWindow();

    /// <summary>
    /// A visible output window is closed. Otherwise a new one is created on the shared Frame. The
    /// Closed handler resets the field and the button, whether the window closes from here, from
    /// its own title bar or from OnClosing.
    /// </summary>
    void ToggleOutputWindow()
    {
        if (_output is not null && _output.IsVisible) { _output.Close(); return; }

        _output = new OutputWindow(Frame);
        _output.Closed += (_, _) =>
        {
            _output = null;
            OutputWindowButton.Content = "Open output window";
            OutputOptions.Visibility = Visibility.Collapsed;
        };
        _output.Show();
        OutputWindowButton.Content = "Close output window";
        OutputOptions.Visibility = Visibility.Visible;
    }

    void RefreshOutputDisplays()
    {
        // The same displays the settings tab can share from, in the same order, so
        // "display 2" means the same one in both places.
        int chosen = OutputDisplayPicker.SelectedIndex;
        OutputDisplayPicker.ItemsSource = _model.Displays.Select(d => d.Name).ToList();
        // The previous choice is kept. The first time, when nothing is chosen (-1), it defaults to
        // the last display. Clamping keeps it in range, so with 3 displays and none chosen it
        // becomes 2, a choice of 2 with only 2 displays becomes 1, and with none it becomes -1.
        OutputDisplayPicker.SelectedIndex = Math.Clamp(chosen < 0 ? _model.Displays.Count - 1 : chosen,
            -1, _model.Displays.Count - 1);
    }

    void OnOutputFullScreen(object sender, RoutedEventArgs e)
    {
        // Full screen is a property of the window, so the window has to exist.
        if (_output is null) ToggleOutputWindow();

        int chosen = OutputDisplayPicker.SelectedIndex;
        // The chosen index is checked against the current display list before use. Opening the
        // window can fail to leave one, so _output is checked again.
        if (_output is not null && chosen >= 0 && chosen < _model.Displays.Count)
            _output.EnterFullScreen(_model.Displays[chosen].Handle);
    }

    // Cameras, and what the cast looks like.

    void RefreshCameras()
    {
        // If the selected camera id is not in the list, nothing is selected. With no cameras, the
        // picker is disabled.
        Guarded(() =>
        {
            CameraPicker.ItemsSource = _model.Cameras;
            CameraPicker.SelectedItem = _model.Cameras.FirstOrDefault(c => c.Id == _model.SelectedCameraId);
            CameraPicker.IsEnabled = _model.Cameras.Count > 0;
        });
    }

    void OnCameraPicked(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made by RefreshCameras.
        if (_updating || CameraPicker.SelectedItem is not CameraInfo camera) return;
        _model.SelectedCameraId = camera.Id;
    }

    void RefreshStatus()
    {
        // A null message hides the whole row rather than showing it empty.
        StatusText.Text = _model.StatusMessage ?? "";
        StatusRow.Visibility = _model.StatusMessage is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Unsupported, missing and failed states are drawn with the warning brush. States without
    /// their own text fall back to the model's cast message, then to a generic line. The menu
    /// item's label follows whether casting is live.
    /// </summary>
    void RefreshCastStatus()
    {
        var state = _model.CastState;
        bool broken = state is CastState.Unsupported or CastState.NotInstalled or CastState.Failed;

        CastStatus.Text = state switch
        {
            CastState.Off => "Adds “GaldaNex” to the camera list in Zoom, Teams and Meet.",
            CastState.Starting => "Adding the camera…",
            CastState.Casting => "Now pick “GaldaNex” as your camera in your call app.",
            _ => _model.CastMessage ?? "The camera didn't start.",
        };
        var brush = (System.Windows.Media.Brush)FindResource(broken ? "Warn" : "Muted");
        CastStatus.Foreground = brush;
        CastStatusIcon.Foreground = brush;
        CastStatusIcon.Text = broken ? "\uE7BA" : "\uE946";   // Fluent warning / info
        CastMenuItem.Header = state == CastState.Casting ? "Stop casting" : "Cast GaldaNex";
    }

    /// <summary>
    /// Rows are cleared and rebuilt. Camera gets a settings button only when blocked, screen
    /// capture always shows as allowed, and the virtual camera row's text follows the cast state.
    /// </summary>
    void RefreshPermissionRows()
    {
        PermissionRows.Children.Clear();
        bool cameraAllowed = _model.CameraAllowed;
        PermissionRows.Children.Add(PermissionRow(
            "Camera",
            cameraAllowed,
            cameraAllowed ? "Allowed" : "Blocked in Windows Settings",
            cameraAllowed ? null : ("Open Settings", AppModel.OpenCameraPrivacySettings)));
        PermissionRows.Children.Add(PermissionRow(
            "Screen capture",
            true,
            "Allowed (Windows doesn't ask)",
            null));
        var (virtualCameraAllowed, virtualCameraStatus) = _model.CastState switch
        {
            CastState.Casting => (true, "Running"),
            CastState.Starting => (true, "Starting…"),
            CastState.Off => (true, "Ready when you cast"),
            CastState.Unsupported => (false, "Needs Windows 11"),
            CastState.NotInstalled => (false, "Not set up: run the installer again"),
            _ => (false, "Didn't start"),
        };
        PermissionRows.Children.Add(PermissionRow("Virtual camera", virtualCameraAllowed,
            virtualCameraStatus, null));
    }

    /// <summary>One dependency or permission, with a button when the user can fix it.</summary>
    UIElement PermissionRow(string title, bool allowed, string status, (string label, Action action)? fix)
    {
        // The icon is docked left and the optional fix button right. Added last, the text fills
        // the space between them, because a DockPanel's last child takes the remainder.
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };

        var icon = new TextBlock
        {
            Text = allowed ? "\uE930" : "\uE783",
            FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 16,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        icon.Foreground = (System.Windows.Media.Brush)FindResource(allowed ? "Lime" : "Warn");
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);

        // The button only appears when a fix is passed, and clicking it runs that action.
        if (fix is { } action)
        {
            var button = new Button
            {
                Style = (Style)FindResource("QuietButton"),
                Content = action.label,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            button.Click += (_, _) => action.action();
            DockPanel.SetDock(button, Dock.Right);
            row.Children.Add(button);
        }

        var text = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeights.Medium });
        text.Children.Add(new TextBlock
        {
            Text = status,
            FontSize = 10,
            Foreground = (System.Windows.Media.Brush)FindResource("Muted"),
            TextWrapping = TextWrapping.Wrap,
        });
        row.Children.Add(text);

        return row;
    }

    void OnGlassChanged(object sender, RoutedEventArgs e)
    {
        // Ignores the change ApplyGlass makes when it mirrors the model into the toggle.
        if (_updating) return;
        _model.Glass = GlassToggle.IsChecked == true;
    }

    /// <summary>
    /// The toggle is set inside Guarded, so OnGlassChanged does not write the value back. The two
    /// fills are replaced in this window's resources.
    /// </summary>
    void ApplyGlass()
    {
        bool glass = _model.Glass;
        Guarded(() => GlassToggle.IsChecked = glass);
        Backdrop.Visibility = glass ? Visibility.Visible : Visibility.Collapsed;
        Resources["TileFill"] = new System.Windows.Media.SolidColorBrush(glass
            ? System.Windows.Media.Color.FromArgb(0x12, 0xFF, 0xFF, 0xFF)
            : System.Windows.Media.Color.FromRgb(34, 54, 46));
        Resources["PanelFill"] = new System.Windows.Media.SolidColorBrush(glass
            ? System.Windows.Media.Color.FromArgb(0x99, 24, 40, 34)
            : System.Windows.Media.Color.FromRgb(24, 40, 34));
        // The shared-window rows read TileFill with FindResource when they are built, which is a
        // one-time lookup. They must be rebuilt to pick up the new brush.
        RefreshSharedWindows();   // its rows rebuild with the right fill
    }

    // Actions.

    void OnSwap(object sender, RoutedEventArgs e) => _model.Swap();
    void OnToggleFullScreen(object sender, RoutedEventArgs e) => _model.ToggleFullScreen();
    void OnToggleFullCamera(object sender, RoutedEventArgs e) => _model.ToggleFullCamera();
    void OnCycleShape(object sender, RoutedEventArgs e) => _model.CycleShape();
    void OnToggleOverlay(object sender, RoutedEventArgs e) => _model.ToggleOverlay();
    async void OnCast(object sender, RoutedEventArgs e) => await _model.ToggleCastAsync();
    void OnQuit(object sender, RoutedEventArgs e) => ((App)Application.Current).Quit();
    void OnVisitSite(object sender, RoutedEventArgs e) => AppModel.OpenUri("https://overlay-app.example");

    /// <summary>
    /// The listed shortcuts need to stay in step with the keys registered in OnSourceInitialized.
    /// </summary>
    void OnShowShortcuts(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this,
            "These work from any app, even mid-call:\n\n" +
            "Ctrl+Alt+S\tSwap camera and screen\n" +
            "Ctrl+Alt+F\tFull screen\n" +
            "Ctrl+Alt+C\tFull camera\n" +
            "Ctrl+Alt+O\tNext overlay shape\n" +
            "Ctrl+Alt+H\tShow or hide the overlay\n" +
            "Ctrl+Alt+V\tCast or stop casting\n" +
            "Ctrl+Alt+W\tOpen or close the output window\n" +
            "Ctrl+Alt+1, 2, 3\tShare display 1, 2 or 3\n\n" +
            "If another app already uses one of these, that one won't work here.",
            "Keyboard shortcuts", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Looks for camera.log in the app's folder under common application data. It opens the file in
    /// Notepad if present, otherwise the folder if it exists, otherwise explains there is no log
    /// yet. Any failure to start a process goes to the status line.
    /// </summary>
    void OnOpenLog(object sender, RoutedEventArgs e)
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelneVia", "Logs");
        string file = Path.Combine(folder, "camera.log");
        try
        {
            if (File.Exists(file)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe", $"\"{file}\"") { UseShellExecute = true });
            else if (Directory.Exists(folder)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
            else MessageBox.Show(this, "There's no camera log yet. It starts the first time you cast.", "Camera log");
        }
        catch (Exception ex) { _model.StatusMessage = $"Couldn't open the log: {ex.Message}"; }
    }

    /// <summary>
    /// Shows the first three version parts (major.minor.build). If the assembly has no version,
    /// that part is left blank.
    /// </summary>
    void OnAbout(object sender, RoutedEventArgs e)
    {
        var version = typeof(MainWindow).Assembly.GetName().Version;
        MessageBox.Show(this,
            $"MelneVia {version?.ToString(3)}\n\n" +
            "Your camera and your screen, mixed into one camera for any call.\n\n" +
            "overlay-app.example",
            "About MelneVia", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}

/// <summary>One small construction nicety used above.</summary>
static class Constructor
{
    /// <summary>
    /// Runs configure on the value and returns the same value. An object still being built in an
    /// initializer can then get extra setup, such as docking or event handlers, in the same
    /// expression.
    /// </summary>
    public static T Also<T>(this T value, Action<T> configure)
    {
        configure(value);
        return value;
    }
}
