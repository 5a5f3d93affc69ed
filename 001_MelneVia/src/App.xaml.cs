using System.Threading;
using System.Windows;
using System.Windows.Threading;
using MelneVia.Casting;

namespace MelneVia;

public partial class App : Application
{
    private const string InstanceName = "MelneVia.SingleInstance";

    private Mutex? _instance;
    private EventWaitHandle? _showSignal;
    private AppModel? _model;
    private MainWindow? _window;
    private TrayIcon? _tray;

    /// true once Quit has been invoked — lets the main window distinguish "user closed the window"
    /// from an actual quit.
    public bool Quitting { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Starting a second copy doesn't error or open a second window — it nudges the one that's
        // already running (over a named event) to show itself again, then exits.
        _instance = new Mutex(initiallyOwned: true, InstanceName, out bool created);
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "MelneVia.SingleInstance.Show");
        if (!created)
        {
            _showSignal.Set();
            Shutdown();
            return;
        }

        var signal = _showSignal;
        var pump = new Thread(() =>
        {
            // WaitOne blocks until a second copy sets the named event. AutoReset means each Set
            // wakes this thread exactly once.
            while (signal.WaitOne())
                Dispatcher.BeginInvoke(() => _window?.ShowAndActivate());
        })
        {
            // A background thread, so this loop never keeps the process alive after Shutdown.
            IsBackground = true,
            Name = "Single instance",
        };
        pump.Start();

        DispatcherUnhandledException += OnUnhandledException;

        _model = new AppModel(Dispatcher);
        _window = new MainWindow(_model);
        _tray = new TrayIcon(_model, _window);

        _window.Show();
        // Anything thrown after this await returns on the UI thread, so OnUnhandledException
        // reports it on the status line instead of crashing.
        await _model.StartAsync();
    }

    // --- Quit ---

    /// shut the app down for real.
    public void Quit()
    {
        // Runs only once. A second call would reach Shutdown again after the tray and model are
        // already gone.
        if (Quitting) return;
        Quitting = true;
        _tray?.Dispose();
        // Clearing these fields makes the Dispose calls in OnExit skip them, so nothing is
        // disposed twice.
        _tray = null;
        _model?.Dispose();
        _model = null;
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        _model?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }

    // --- error handling ---

    /// anything the UI thread hits that nothing else caught: log it and put it on the status line rather than
    /// crashing.
    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        VirtualCamera.Log($"Unexpected error: {e.Exception}");
        if (_model is not null)
            _model.StatusMessage = "Something went wrong: " + e.Exception.Message;
        // Without this, WPF treats the exception as unhandled and the process terminates.
        e.Handled = true;
    }
}
