using System.Windows;
using System.Windows.Media;

namespace Ramble;

/// <summary>
/// The history window that the tray opens. It is created hidden and lives as long as the app;
/// every public method may be called from a worker thread and goes through the dispatcher.
/// </summary>
public partial class MainAppWindow : Window
{
    private readonly Database _db;

    private static readonly SolidColorBrush BrushActive = new(Color.FromRgb(129, 140, 248));
    private static readonly SolidColorBrush BrushDim    = new(Color.FromRgb(100, 116, 139));
    private static readonly SolidColorBrush BrushText   = new(Color.FromRgb(241, 245, 249));

    public MainAppWindow(Database db)
    {
        InitializeComponent();
        _db = db;
        Closing += OnClosing;
    }

    /// <summary>
    /// A closed WPF window cannot be shown again, so closing only hides it; the app ends through
    /// the tray's Quit.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
    }

    public void ShowAndActivate()
    {
        Dispatcher.Invoke(() =>
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            LoadHistory();
        });
    }

    // ── Model ─────────────────────────────────────────────────────────────────
    public void SetModelInfo(string name, double loadSecs) =>
        Dispatcher.Invoke(() =>
        {
            ModelLabel.Text = $"Model: {name} — loaded in {loadSecs:F1}s";
            ModelLabel.Foreground = BrushText;
        });

    public void SetModelError(string msg) =>
        Dispatcher.Invoke(() =>
        {
            ModelLabel.Text = $"Model failed to load: {msg}";
            ModelLabel.Foreground = BrushActive;
        });

    public void SetModelStatus(string status) =>
        Dispatcher.Invoke(() => ModelStatusLabel.Text = status);

    // ── Recording ─────────────────────────────────────────────────────────────
    public void SetRecordingState(bool recording) =>
        Dispatcher.Invoke(() =>
        {
            RecordingLabel.Text = recording ? "● Recording — tap right-CTRL to stop" : "Idle — tap right-CTRL to record";
            RecordingLabel.Foreground = recording ? BrushActive : BrushDim;
        });

    public void SetLastProcessing(double wallSecs, double speechSecs, double procMs) =>
        Dispatcher.Invoke(() =>
            LastProcessingLabel.Text = $"Last: {wallSecs:F1}s total · {speechSecs:F1}s voice · {procMs / 1000:F1}s processing");

    // ── History ───────────────────────────────────────────────────────────────
    public void RefreshHistory() => Dispatcher.Invoke(LoadHistory);

    /// <summary>
    /// Must run on the UI thread; reloads today's count and the recent recordings, newest first.
    /// </summary>
    private void LoadHistory()
    {
        TodayLabel.Text = $"Today: {_db.GetTodayCount()} recordings";
        HistoryList.ItemsSource = _db.GetRecentRecordings();
    }
}
