using NAudio.Wave;
using System.Windows.Forms;

namespace Ramble;

/// <summary>
/// Captures audio from the default microphone.
/// Emits float[] chunks at 16 kHz mono via a callback.
/// </summary>
public sealed class AudioCapture : IDisposable
{
    /// <summary>
    /// The microphone is opened once at 16 kHz mono IEEE float, so every chunk arrives in that
    /// format with no resampling.
    /// </summary>
    public const int SampleRate = 16000;
    private const int BATTERY_RELEASE_MINUTES = 3;

    private readonly WaveInEvent _waveIn;
    private System.Action<float[]>? _callback;
    private System.Threading.Timer? _releaseTimer;
    private DateTime _lastUse;
    private bool _isArmed;
    private readonly object _armLock = new(); // Start and the release timer arm or disarm one at a time

    public AudioCapture()
    {
        _waveIn = new WaveInEvent
        {
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1),
            BufferMilliseconds = 30
        };
        _waveIn.DataAvailable += OnData;

        _lastUse = DateTime.UtcNow;
        // Polls every 10 s, so the battery release can happen up to 10 s after the idle limit is
        // reached.
        _releaseTimer = new System.Threading.Timer(CheckRelease, null,
            TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Keeps the device armed between sessions, so a second Start only swaps in the new callback
    /// and does not reopen the device.
    /// </summary>
    public void Start(System.Action<float[]> callback)
    {
        lock (_armLock)
        {
            _callback = callback;
            _lastUse = DateTime.UtcNow;
            if (!_isArmed)
            {
                _waveIn.StartRecording();
                _isArmed = true;
            }
        }
    }

    /// <summary>
    /// The device keeps recording after Stop; incoming data is simply dropped until the next Start
    /// or a battery release.
    /// </summary>
    public void Stop()
    {
        _callback = null;
        _lastUse = DateTime.UtcNow;
    }

    /// <summary>
    /// Runs on a thread-pool thread, under the same lock as Start.
    /// </summary>
    private void CheckRelease(object? state)
    {
        lock (_armLock)
        {
            if (_callback != null) return; // still in use

            // Any status other than Online, including Unknown, is treated as running on battery.
            var isOnBattery = SystemInformation.PowerStatus.PowerLineStatus != PowerLineStatus.Online;
            if (!isOnBattery)
            {
                // On AC power: keep microphone armed
                if (!_isArmed)
                {
                    _waveIn.StartRecording();
                    _isArmed = true;
                }
            }
            else
            {
                // On battery: release after BATTERY_RELEASE_MINUTES
                var idleMinutes = (DateTime.UtcNow - _lastUse).TotalMinutes;
                if (idleMinutes >= BATTERY_RELEASE_MINUTES && _isArmed)
                {
                    _waveIn.StopRecording();
                    _isArmed = false;
                    Console.WriteLine($"[Battery] Released microphone after {BATTERY_RELEASE_MINUTES}min idle");
                }
            }
        }
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        // Only BytesRecorded is used, because the buffer can be longer than the data it holds;
        // with 30 ms buffers that is 480 samples, or 1920 bytes.
        var floats = new float[e.BytesRecorded / sizeof(float)];
        Buffer.BlockCopy(e.Buffer, 0, floats, 0, e.BytesRecorded);
        _callback?.Invoke(floats);
    }

    public void Dispose()
    {
        _releaseTimer?.Dispose();
        _waveIn.Dispose();
    }
}
