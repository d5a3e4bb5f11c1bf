using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Ramble;

/// <summary>
/// Small recording indicator near the bottom centre of the work area. It never takes the focus,
/// because the transcript is pasted into whatever window has it. Every public method may be
/// called from any thread.
/// </summary>
public partial class OverlayWindow : Window
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    private static readonly SolidColorBrush BrushDone = new(Color.FromRgb( 52, 211, 153));
    private static readonly SolidColorBrush BrushDim  = new(Color.FromRgb(100, 116, 139));

    private readonly DispatcherTimer _timer;

    // ── Set by RecordingSession ───────────────────────────────────────────────
    public Func<double> GetWallTime { get; set; } = () => 0;
    public Func<double> GetSpeechTime { get; set; } = () => 0;
    public Func<(int, bool)> GetSegInfo { get; set; } = () => (0, false);
    /// <summary>Written by the VAD thread, read by the timer.</summary>
    public volatile bool InSpeech;
    public volatile bool IsRecording;

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

    public OverlayWindow()
    {
        InitializeComponent();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += (_, _) => Refresh();
        // A click on the overlay must not take the focus from the window that gets the paste.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        };
    }

    public void ShowOverlay()
    {
        Dispatcher.Invoke(() =>
        {
            var area = SystemParameters.WorkArea;
            Left = area.Left + (area.Width - Width) / 2;
            Top  = area.Bottom - Height - 24;
            Refresh();
            Show();
            _timer.Start();
        });
    }

    public void ShowTranscribing(double speechSecs, int segments)
    {
        Dispatcher.Invoke(() =>
        {
            _timer.Stop();
            SpeechDot.Fill = BrushDim;
            InfoLabel.Text = $"Transcribing {speechSecs:F1}s voice · {segments} segs…";
        });
    }

    public void HideOverlay()
    {
        Dispatcher.Invoke(() =>
        {
            _timer.Stop();
            Hide();
        });
    }

    /// <summary>
    /// Runs on the UI thread, from the timer and when the overlay is shown.
    /// </summary>
    private void Refresh()
    {
        if (!IsRecording) return;
        var (segments, _) = GetSegInfo();
        SpeechDot.Fill = InSpeech ? BrushDone : BrushDim;
        InfoLabel.Text = $"● {GetWallTime():F1}s · {GetSpeechTime():F1}s voice · {segments} segs";
    }
}
