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
        
        // Wait for model to load (Python writes "READY" to stderr when done). Lines before it, such
        // as uv's or Python's own notices, are kept for the error report.
        string? stderrLine;
        string? lastLine = null;
        var earlierLines = new System.Text.StringBuilder();
        while ((stderrLine = await _pythonProcess.StandardError.ReadLineAsync()) is not null and not "READY")
        {
            earlierLines.AppendLine(stderrLine);
            lastLine = stderrLine;
        }
        // stderr ending without "READY" means the process is exiting: the load fails and throws,
        // and the process is released.
        if (stderrLine != "READY")
        {
            var allErrors = earlierLines + await _pythonProcess.StandardError.ReadToEndAsync();
            if (!_pythonProcess.WaitForExit(2000))
                _pythonProcess.Kill(entireProcessTree: true);
            _pythonProcess.Dispose();
            _pythonProcess = null;
            Log.Error("Whisper", $"Python failed to initialize. Last line: '{lastLine}'. Stderr: {allErrors}");
            ModelStatusChanged?.Invoke($"Model load failed: {lastLine}");
            throw new Exception($"Python process failed to initialize: {lastLine}\n{allErrors}");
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
        // only used if it is still running after two seconds. A process that has already exited
        // is released too.
        if (_pythonProcess != null)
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
            // A transcription holding the process keeps it; the next tick checks again.
            if (!_pythonLock.Wait(0)) return;
            Console.WriteLine($"[Model] Idle for {idleTime.TotalMinutes:F1} minutes - unloading...");
            try { UnloadModel(); } finally { _pythonLock.Release(); }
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
        await _pythonLock.WaitAsync();
        try
        {
            // Checked under _pythonLock, so the idle timer cannot unload between here and the
            // write below. A process that has exited since it loaded is released and started again.
            if (_pythonProcess?.HasExited == true)
                UnloadModel();
            if (!_isModelLoaded)
            {
                await LoadModelAsync();
            }

            // Set before the round trip; the idle timer does not unload while this holds the lock.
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
        
        if (_pythonProcess != null)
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
