/*
 * Runs the app from the notification tray. It exits at once if a named mutex shows another copy is
 * running. Otherwise it creates the per-user data folder, the database, the tray icon, the
 * overlay, the main window and a recording session. It wires the session's events to the main
 * window, starts model loading and installs the global hotkey. OnHotkey then turns each right-CTRL
 * tap into a start or stop of recording, or into a balloon message.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using WpfApplication = System.Windows.Application;

namespace Ramble;

public partial class App : WpfApplication
{
    private System.Windows.Forms.NotifyIcon? _tray;
    private OverlayWindow? _overlay;
    private MainAppWindow? _mainWindow;
    private RecordingSession? _session;
    private Database? _db;
    /// <summary>
    /// Held in a static field for the life of the process; it is created as already owned, so a
    /// second process gets createdNew false.
    /// </summary>
    private static Mutex? _mutex;

    /// <summary>
    /// Empty until OnStartup sets it; it points at the database file inside the data folder.
    /// </summary>
    public static string DbPath { get; private set; } = "";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        Log.Info("App", $"OnStartup; log file: {Log.Path}");

        // Single-instance guard: if another Ramble is already running, exit.
        _mutex = new Mutex(true, "RambleApp-SingleInstance", out var createdNew);
        if (!createdNew)
        {
            Log.Info("App", "Another instance running; exiting.");
            _mutex.Dispose();
            Shutdown();
            return;
        }

        // WPF now ends the app only on an explicit Shutdown call, so closing the main window
        // leaves it running in the tray.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Resolves to a .ramble folder under the user profile; CreateDirectory does nothing if the
        // folder already exists.
        var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ramble");
        Directory.CreateDirectory(dataDir);
        DbPath = Path.Combine(dataDir, "ramble.db");

        _db = new Database(DbPath);
        SetupTray();

        _overlay = new OverlayWindow();
        _mainWindow = new MainAppWindow(_db);
        _session = new RecordingSession(_db, _overlay);

        // Handlers are attached before Initialize below, so events raised while the model loads
        // reach the main window.
        _session.ModelLoaded += (name, secs) =>
        {
            _mainWindow.SetModelInfo(name, secs);
            Notify("Ramble ready", $"{name} loaded in {secs:F1}s — tap right-CTRL to record", 2000);
        };
        _session.ModelLoadFailed += msg =>
        {
            _mainWindow.SetModelError(msg);
            // Invoke shows the error box on the app's UI thread, and the caller waits until it is
            // closed.
            Dispatcher.Invoke(() =>
                System.Windows.MessageBox.Show(msg, "Ramble — Model Load Error",
                    MessageBoxButton.OK, MessageBoxImage.Error));
        };
        _session.TranscriptionDone += (wall, speech, procMs) =>
        {
            _mainWindow.SetLastProcessing(wall, speech, procMs);
            _mainWindow.RefreshHistory();
        };
        _session.ModelStatusChanged += status => _mainWindow.SetModelStatus(status);

        _session.Initialize();

        // Install captures the dispatcher of the calling thread, so taps reach OnHotkey on this UI
        // thread.
        HotkeyManager.Install(OnHotkey);

        Notify("Ramble", "Loading model… tap right-CTRL once it's ready", 2000);
    }

    /// <summary>
    /// Acts on the session's current state, so one key toggles recording; a tap while transcribing
    /// starts nothing.
    /// </summary>
    private void OnHotkey()
    {
        if (_session == null) return;

        switch (_session.State)
        {
            case RecordingState.Idle:
                // When idle with no model loaded, the tap only shows a balloon.
                if (!_session.IsModelReady)
                {
                    Notify("Ramble", "Model still loading — wait a moment", 2000);
                    return;
                }
                _session.Start();
                _mainWindow?.SetRecordingState(true);
                break;

            case RecordingState.Recording:
                _session.Stop();
                _mainWindow?.SetRecordingState(false);
                break;

            case RecordingState.Transcribing:
                Notify("Ramble", "Still transcribing — please wait", 2000);
                break;
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    public void Notify(string title, string msg, int ms = 2000)
        => _tray?.ShowBalloonTip(ms, title, msg, System.Windows.Forms.ToolTipIcon.None);

    /// <summary>
    /// Builds the tray icon and its menu; clicking the icon or choosing Open both show the main
    /// window.
    /// </summary>
    private void SetupTray()
    {
        // Load custom icon; fall back to default if the file is missing
        var icoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "ramble.ico");
        var icon = File.Exists(icoPath)
            ? new System.Drawing.Icon(icoPath)
            : System.Drawing.SystemIcons.Application;

        _tray = new System.Windows.Forms.NotifyIcon
        {
            Text    = "Ramble — tap right-CTRL to record",
            Visible = true,
            Icon    = icon
        };
        _tray.Click += (_, _) => _mainWindow?.ShowAndActivate();

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open Ramble", null, (_, _) => _mainWindow?.ShowAndActivate());
        menu.Items.Add("-");
        // Removes the hook first, so no tap arrives while the session is disposed. It then hides
        // the icon before Shutdown, which leads to OnExit.
        menu.Items.Add("Quit Ramble", null, (_, _) =>
        {
            HotkeyManager.Uninstall();
            _session?.Dispose();
            _tray!.Visible = false;
            Shutdown();
        });
        _tray.ContextMenuStrip = menu;
    }

    /// <summary>
    /// Disposes the tray before the session, and the session before the database it was given.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        _session?.Dispose();
        _db?.Dispose();
        base.OnExit(e);
    }
}
