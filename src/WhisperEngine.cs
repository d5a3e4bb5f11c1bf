using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Ramble;

/// <summary>
/// Whisper via uv + ctranslate2 - lazy loading, idle offload.
/// Model loads only when recording, offloads after 10min idle.
/// </summary>
public sealed class WhisperEngine : IDisposable
{
    internal static readonly string ScriptDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Ramble");

    private readonly string _modelDir;
    private readonly string _pythonScript;
    private readonly string _uvPath;
    private Process? _pythonProcess;
    private System.Threading.Timer? _idleTimer;
    private DateTime _lastUsed;
    private const int IDLE_TIMEOUT_MINUTES = 10;
    private bool _isModelLoaded;

    /// <summary>
    /// Fired when model status changes (loaded, unloading, etc.)
    /// </summary>
    public event Action<string>? ModelStatusChanged;

    public WhisperEngine(string modelDir)
    {
        _modelDir = modelDir;
        // Rewrites the script from resources on every construction, so the copy on disk always
        // matches this build.
        _pythonScript = ExtractEmbeddedScript();
        _uvPath = UvInstaller.GetUvPath();
        _isModelLoaded = false;
        _lastUsed = DateTime.UtcNow;
        
        // Nothing can have subscribed while the constructor is still running, so this never
        // reaches a handler.
        ModelStatusChanged?.Invoke("Model unloaded (saving battery)");
        
        // Check idle timeout every 10 seconds (reduced CPU/battery usage)
        _idleTimer = new System.Threading.Timer(CheckIdleTimeout, null, 
            TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Ensures the model is loaded. Called when recording starts.
    /// </summary>
    public async Task EnsureModelLoadedAsync()
    {
        // LoadModelAsync lets one load run at a time; a caller that comes during a load waits for
        // it and then finds the model loaded.
        if (!_isModelLoaded)
        {
            await LoadModelAsync();
        }
    }

    internal static string ExtractEmbeddedScript()
    {
        var scriptPath = Path.Combine(ScriptDir, "whisper_ctranslate2.py");
        
        // Ensure directory exists
        Directory.CreateDirectory(ScriptDir);
        
        // Extract embedded script from resources
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Ramble.Assets.whisper_ctranslate2.py") 
            ?? throw new Exception("Embedded Python script not found in resources");
        
        using var file = new FileStream(scriptPath, FileMode.Create, FileAccess.Write);
        stream.CopyTo(file);
        
        return scriptPath;
    }

    public async Task<string> TranscribeAsync(float[] audio)
    {
        // Transcribe using uv + ctranslate2
        return await TranscribeWithPythonAsync(audio);
    }

    private async Task LoadModelAsync()
    {
        await _loadLock.WaitAsync();
        try { await LoadModelLockedAsync(); }
        finally { _loadLock.Release(); }
    }

    private async Task LoadModelLockedAsync()
    {
        if (_isModelLoaded) return;

        var sw = Stopwatch.StartNew();
        ModelStatusChanged?.Invoke("Loading model into memory...");
        
        // Start uv subprocess with the Python script
        var startInfo = new ProcessStartInfo
        {
            FileName = _uvPath,  // uv as primary executable
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(_pythonScript)
        };
        startInfo.ArgumentList.Add("run");
        startInfo.ArgumentList.Add("--script");
        startInfo.ArgumentList.Add(_pythonScript);
        startInfo.ArgumentList.Add("--model");
        startInfo.ArgumentList.Add(_modelDir);

        Log.Info("Whisper", $"Spawning uv subprocess: model={_modelDir}");
        
        _pythonProcess = new Process { StartInfo = startInfo };
        _pythonProcess.Start();
        
        // Wait for model to load (Python writes "READY" to stderr when done)
        var stderrLine = await _pythonProcess.StandardError.ReadLineAsync();
        // Any first stderr line other than exactly "READY", including null when the process exits
        // early, counts as failure and throws. The process is left running and referenced.
        if (stderrLine != "READY")
        {
            var allErrors = await _pythonProcess.StandardError.ReadToEndAsync();
            Log.Error("Whisper", $"Python failed to initialize. First line: '{stderrLine}'. Stderr: {allErrors}");
            ModelStatusChanged?.Invoke($"Model load failed: {stderrLine}");
            throw new Exception($"Python process failed to initialize: {stderrLine}\n{allErrors}");
        }

        _isModelLoaded = true;
        _lastUsed = DateTime.UtcNow;
        
        sw.Stop();
        var loadedMsg = $"Model loaded in memory ({sw.Elapsed.TotalSeconds:F1}s)";
        ModelStatusChanged?.Invoke(loadedMsg);
        Log.Info("Whisper", loadedMsg);
    }

    private void UnloadModel()
    {
        if (!_isModelLoaded) return;

        var sw = Stopwatch.StartNew();
        ModelStatusChanged?.Invoke("Offloading model from memory...");
        
        // Stdin is closed first so the script can end its read loop and exit by itself; Kill is
        // only used if it is still running after two seconds.
        if (_pythonProcess != null && !_pythonProcess.HasExited)
        {
            try
            {
                // Gracefully shutdown Python
                _pythonProcess.StandardInput.Close();
                
                // Wait up to 2 seconds for Python to exit
                if (!_pythonProcess.WaitForExit(2000))
                {
                    _pythonProcess.Kill();
                }
            }
            catch { }
            
            _pythonProcess.Dispose();
            _pythonProcess = null;
        }

        _isModelLoaded = false;
        sw.Stop();
        
        var status = $"Model unloaded ({sw.ElapsedMilliseconds}ms) - saving battery";
        ModelStatusChanged?.Invoke(status);
        Console.WriteLine($"[Model] {status}");
    }

    /// <summary>
    /// Runs on a thread-pool thread every 10 seconds, so ModelStatusChanged handlers can be called
    /// off the UI thread.
    /// </summary>
    private void CheckIdleTimeout(object? state)
    {
        if (!_isModelLoaded) return;

        var idleTime = DateTime.UtcNow - _lastUsed;
        var remainingSeconds = (IDLE_TIMEOUT_MINUTES * 60) - idleTime.TotalSeconds;
        
        if (idleTime.TotalMinutes >= IDLE_TIMEOUT_MINUTES)
        {
            Console.WriteLine($"[Model] Idle for {idleTime.TotalMinutes:F1} minutes - unloading...");
            UnloadModel();
        }
        else
        {
            // Update status with countdown
            var mins = (int)(remainingSeconds / 60);
            // Example: 125.7 seconds left gives "2m 5s"; under a minute only seconds are shown.
            var secs = (int)(remainingSeconds % 60);
            var timeStr = mins > 0 ? $"{mins}m {secs}s" : $"{secs}s";
            ModelStatusChanged?.Invoke($"Model in memory - offloading in {timeStr}");
        }
    }

    private async Task<string> TranscribeWithPythonAsync(float[] audio)
    {
        // This load happens outside _pythonLock, so the idle timer could unload between here and
        // the write below.
        if (!_isModelLoaded)
        {
            await LoadModelAsync();
        }

        await _pythonLock.WaitAsync();
        try
        {
            // Set before the round trip, so a transcription that runs longer than the timeout
            // could be unloaded while in progress.
            _lastUsed = DateTime.UtcNow; // Reset idle timer
            
            var stdin = _pythonProcess!.StandardInput.BaseStream;
            
            // Protocol: Write 4-byte length (uint32), then float32 array
            var lengthBytes = BitConverter.GetBytes((uint)audio.Length);
            await stdin.WriteAsync(lengthBytes, 0, 4);
            
            var audioBytes = new byte[audio.Length * sizeof(float)];
            Buffer.BlockCopy(audio, 0, audioBytes, 0, audioBytes.Length);
            // Sends raw float32 samples in host byte order, 4 bytes per sample.
            await stdin.WriteAsync(audioBytes, 0, audioBytes.Length);
            await stdin.FlushAsync();

            // Read response: 4-byte length + UTF8 text
            var stdout = _pythonProcess.StandardOutput.BaseStream;
            var responseLengthBytes = new byte[4];
            // ReadExactlyAsync throws on end of stream, so a crashed process shows up as an
            // exception rather than a short read.
            await stdout.ReadExactlyAsync(responseLengthBytes);
            var textLength = BitConverter.ToUInt32(responseLengthBytes, 0);
            
            // The length comes straight from the other process and is not bounded before
            // allocating.
            var textBytes = new byte[textLength];
            await stdout.ReadExactlyAsync(textBytes);
            
            return System.Text.Encoding.UTF8.GetString(textBytes);
        }
        finally
        {
            _pythonLock.Release();
        }
    }

    // Serialises access to the Python process
    private readonly SemaphoreSlim _pythonLock = new(1, 1);
    // Serialises model loads, so concurrent callers never start a second Python process
    private readonly SemaphoreSlim _loadLock = new(1, 1);

    public void Dispose()
    {
        _idleTimer?.Dispose();
        
        if (_pythonProcess != null && !_pythonProcess.HasExited)
        {
            try
            {
                _pythonProcess.StandardInput.Close();
                if (!_pythonProcess.WaitForExit(2000))
                    _pythonProcess.Kill();
            }
            catch { }
            _pythonProcess.Dispose();
            // A second Dispose (Quit, then App.OnExit) must not touch the disposed process.
            _pythonProcess = null;
        }
        
        _pythonLock.Dispose();
        _loadLock.Dispose();
    }
}
