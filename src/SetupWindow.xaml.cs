/*
 * Shows a three-step setup checklist with a progress bar, percentage, byte count and download
 * speed. Every public method runs its work through Dispatcher.Invoke, so background setup code can
 * call it directly. BeginDownload resets the byte and time baseline that ReportProgress uses to
 * work out speed. The window refuses to close until AllowClose has been called.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace Ramble;

public partial class SetupWindow : Window
{
    /// <summary>
    /// Total size given to BeginDownload; ReportProgress falls back to it whenever its own total
    /// argument is zero or negative.
    /// </summary>
    private long _knownTotal;
    /// <summary>
    /// Byte count and Stopwatch timestamp at the last speed sample; BeginDownload resets both so
    /// speed is measured from the start of each download.
    /// </summary>
    private long _lastBytes;
    private long _lastTick;

    // Prevent the X button from closing mid-setup.
    private bool _canClose;

    private static readonly SolidColorBrush BrushDone   = new(Color.FromRgb( 52, 211, 153));
    private static readonly SolidColorBrush BrushActive = new(Color.FromRgb(129, 140, 248));
    private static readonly SolidColorBrush BrushDim    = new(Color.FromRgb(100, 116, 139));
    private static readonly SolidColorBrush BrushText   = new(Color.FromRgb(241, 245, 249));

    public SetupWindow()
    {
        InitializeComponent();
        Closing += OnClosing;
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling here also blocks programmatic Close() calls, not just the X button, until
        // AllowClose has set the flag.
        if (!_canClose) e.Cancel = true;
    }

    // ── Step transitions ──────────────────────────────────────────────────────
    public void SetActiveStep(int step)      // 1, 2, or 3
    {
        Dispatcher.Invoke(() =>
        {
            // Steps below the given number show as Done, the given step as Active, later ones as
            // Pending; for example, step 2 gives Done, Active, Pending, while 4 marks all three
            // Done.
            SetStep(1, step > 1 ? StepState.Done : step == 1 ? StepState.Active : StepState.Pending);
            SetStep(2, step > 2 ? StepState.Done : step == 2 ? StepState.Active : StepState.Pending);
            SetStep(3, step > 3 ? StepState.Done : step == 3 ? StepState.Active : StepState.Pending);
        });
    }

    public void SetAllDone()
    {
        Dispatcher.Invoke(() =>
        {
            SetStep(1, StepState.Done);
            SetStep(2, StepState.Done);
            SetStep(3, StepState.Done);
            MainProgress.IsIndeterminate = false;
            // The bar works on a 0 to 1 scale, matching the fraction that ReportProgress writes,
            // so 1 means full.
            MainProgress.Value = 1;
            StatusLabel.Text = "All done — starting Ramble…";
            PctLabel.Text    = "100%";
            SpeedLabel.Text  = "";
        });
    }

    // ── Download progress ─────────────────────────────────────────────────────
    public void BeginDownload(long totalBytes)
    {
        Dispatcher.Invoke(() =>
        {
            _knownTotal      = totalBytes;
            _lastBytes       = 0;
            _lastTick        = Stopwatch.GetTimestamp();
            MainProgress.IsIndeterminate = totalBytes <= 0;
            MainProgress.Value = 0;
            // No trailing "%" until we actually have a byte count. Avoids the
            // renders that say "0 MB downloaded…PctLabel '0%'" between activating
            // the model-load step and the first ReportProgress tick.
            PctLabel.Text    = totalBytes > 0 ? "0%" : "";
            SpeedLabel.Text  = "";
        });
    }

    public void ReportProgress(long bytesDownloaded, long total)
    {
        Dispatcher.Invoke(() =>
        {
            // A positive total from the caller wins; otherwise the BeginDownload size is used, and
            // if neither is positive the bar turns indeterminate.
            var expected = total > 0 ? total : _knownTotal;
            if (expected > 0)
            {
                // Capped at 1 so overshooting bytes never shows more than 100%; for example, 600
                // MB of 1200 MB gives 0.5, shown as "50%".
                var pct = Math.Min(1.0, (double)bytesDownloaded / expected);
                MainProgress.IsIndeterminate = false;
                MainProgress.Value = pct;
                PctLabel.Text = $"{pct * 100:F0}%";
            }
            else
            {
                MainProgress.IsIndeterminate = true;
                PctLabel.Text = "";
            }

            var mb    = bytesDownloaded / 1_048_576.0;
            var totalMb = expected / 1_048_576.0;
            StatusLabel.Text = expected > 0
                ? $"{mb:F0} MB  /  {totalMb:F0} MB"
                : $"{mb:F0} MB downloaded…";

            var now  = Stopwatch.GetTimestamp();
            var secs = (now - _lastTick) / (double)Stopwatch.Frequency;
            // Speed is sampled at most every half second; 25 MB over 0.5 s shows "50.0 MB/s". At
            // or below 0.01 MB/s the old label stays, but the baseline still moves forward.
            if (secs >= 0.5)
            {
                var bps = (bytesDownloaded - _lastBytes) / secs;
                var mbs = bps / 1_048_576.0;
                if (mbs > 0.01)
                    SpeedLabel.Text = $"{mbs:F1} MB/s";
                _lastBytes = bytesDownloaded;
                _lastTick  = now;
            }
        });
    }

    public void SetStatus(string msg) =>
        Dispatcher.Invoke(() => StatusLabel.Text = msg);

    /// <summary>
    /// Only lifts the close block; the caller still has to call Close.
    /// </summary>
    public void AllowClose() => Dispatcher.Invoke(() => _canClose = true);

    // ── Helpers ───────────────────────────────────────────────────────────────
    enum StepState { Pending, Active, Done }

    private void SetStep(int step, StepState state)
    {
        // Any step number other than 1 to 3 throws.
        var (icon, title) = step switch
        {
            1 => (Step1Icon, Step1Title),
            2 => (Step2Icon, Step2Title),
            3 => (Step3Icon, Step3Title),
            _ => throw new ArgumentOutOfRangeException()
        };

        var (iconText, iconColor, titleColor) = state switch
        {
            StepState.Done   => ("✓", BrushDone,   BrushDim),
            StepState.Active => (step.ToString(), BrushActive, BrushText),
            StepState.Pending=> (step.ToString(), BrushDim,    BrushDim),
            _ => throw new ArgumentOutOfRangeException()
        };

        icon.Text       = iconText;
        icon.Foreground = iconColor;
        title.Foreground= titleColor;
    }

}
