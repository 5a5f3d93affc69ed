using System.Drawing;
using System.Windows.Forms;
using MelneVia.Casting;

namespace MelneVia;

/// <summary>
/// The notification-area icon while the app runs: show the window, cast or
/// stop, quit. It keeps a cast reachable while the window is hidden.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>The running app's tray icon, null once it is gone.</summary>
    public static TrayIcon? Current { get; private set; }

    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _cast;
    private readonly AppModel _model;

    public TrayIcon(AppModel model, MainWindow window)
    {
        _model = model;
        _cast = new ToolStripMenuItem("Cast GaldaNex", null, async (_, _) => await model.ToggleCastAsync());
        var menu = new ContextMenuStrip();
        menu.Items.Add("Show MelneVia", null, (_, _) => window.ShowAndActivate());
        menu.Items.Add(_cast);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => ((App)System.Windows.Application.Current).Quit());

        _icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "MelneVia",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => window.ShowAndActivate();
        model.PropertyChanged += OnModelChanged;
        Current = this;
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AppModel.CastState)) return;
        // The model may raise this off the UI thread.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            _cast.Text = _model.CastState == CastState.Casting ? "Stop casting" : "Cast GaldaNex";
            _cast.Enabled = _model.CastState is not (CastState.Starting or CastState.Stopping or CastState.Restarting);
        });
    }

    /// <summary>A balloon from the tray icon.</summary>
    public void Notify(string title, string text) => _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);

    public void Dispose()
    {
        _model.PropertyChanged -= OnModelChanged;
        _icon.Visible = false;
        _icon.Dispose();
        if (Current == this) Current = null;
    }
}
