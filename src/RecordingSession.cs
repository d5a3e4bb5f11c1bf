using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace Ramble;

public sealed class RecordingSession : IDisposable
{
    /// <summary>
    /// Silero VAD frames are 512 samples at 16 kHz, so each window covers 32 ms of audio.
    /// </summary>
    private const int SR = AudioCapture.SampleRate;
    private const int VAD_CHUNK = SileroVad.Chunk;
    /// <summary>
    /// Finished segments accumulate in pendAudio and are only sent for transcription once at least
    /// 10 s has built up, so short utterances are batched together.
    /// </summary>
    private const double SPEECH_FLUSH_S = 10.0;
    /// <summary>
    /// A 16000-sample-per-second buffer reaches this cap at 240,000 samples; the segment is then
    /// ended even though speech continues.
    /// </summary>
    private const double SPEECH_MAX_S = 15.0;  // hard cap per segment; force-flush to keep memory bounded

    // Pre-load notification sounds so Play() fires instantly with no disk I/O
    private static readonly SoundPlayer _sndStart = Load(@"C:\Windows\Media\Speech On.wav");
    private static readonly SoundPlayer _sndStop = Load(@"C:\Windows\Media\Speech Off.wav");
    private static readonly SoundPlayer _sndDone = Load(@"C:\Windows\Media\Windows Notify System Generic.wav");

    /// <summary>
    /// LoadAsync failures are swallowed so a missing sound file never stops the type from
    /// initialising; Play is also wrapped in try/catch.
    /// </summary>
    private static SoundPlayer Load(string path)
    {
        var p = new SoundPlayer(path);
        try { p.LoadAsync(); } catch { }
        return p;
    }

    // ── Public state (volatile for cross-thread read) ────────────────────────
    public volatile RecordingState State = RecordingState.Idle;
    public volatile bool InSpeech = false;
    /// <summary>
    /// Not volatile: updated on the VAD thread and read by Stop and GetSpeechTime without locking,
    /// so readers may see a slightly stale value.
    /// </summary>
    public double SpeechElapsed = 0;
    public int SegmentCount = 0;

    // ── Events ────────────────────────────────────────────────────────────────
    public event Action<string, double>? ModelLoaded;       // modelName, loadSecs
    public event Action<double, double, double>? TranscriptionDone; // wallSecs, speechSecs, procMs
    public event Action<string>? ModelStatusChanged;         // status message ("Loading into VRAM…", "Ready", "Unloading…")
    public bool IsModelReady => _whisper != null;

    // ── Dependencies ──────────────────────────────────────────────────────────
    private readonly Database _db;
    private readonly OverlayWindow _overlay;

    // ── Per-recording state (reset on each Start) ─────────────────────────────
    private readonly AudioCapture _audio;
    private WhisperEngine? _whisper; // null until background thread finishes loading
    private SileroVad? _vad;

    /// <summary>
    /// Bounded to 2000 chunks; when full, TryAdd in the capture callback drops the chunk instead of
    /// blocking the audio thread.
    /// </summary>
    private BlockingCollection<float[]>? _rawQueue;
    private ConcurrentQueue<(int idx, string text)>? _results;
    /// <summary>
    /// Counts in-flight transcriptions; when it returns to zero the last task sets _allDone.
    /// </summary>
    private int _pendingCount;
    private readonly object _pendingLock = new(); // keeps each count change and its event change together
    private int _chunkIdx;          // only VAD thread writes
    private long _recordingId;
    private ManualResetEventSlim? _allDone;
    private Thread? _vadThread;
    private CancellationTokenSource? _cts;

    private long _recordStart;       // Stopwatch ticks
    private long _speechSegStart;  // ticks when current segment began, 0 if none
    private long _transcribeStart;  // ticks when Stop() was called

    public RecordingSession(Database database, OverlayWindow overlay)
    {
        _db = database;
        _overlay = overlay;
        _audio = new AudioCapture();
        // Before the first Start, _recordStart is 0, so this reports time since the Stopwatch
        // epoch.
        overlay.GetWallTime = () => (double)(Stopwatch.GetTimestamp() - _recordStart) / Stopwatch.Frequency;
        overlay.GetSpeechTime = GetSpeechTime;
        overlay.GetSegInfo = () => (SegmentCount, InSpeech);

    }

    // ── Async model load from the start ────────────────────────────────────────
    public event Action<string>? ModelLoadFailed;
    public event Action<SetupWindow>? ShowSetup;

    public void Initialize()
    {
        // Runs off the UI thread, so every window operation below goes through the dispatcher, and
        // failures are reported only through ModelLoadFailed, never thrown to the caller.
        _ = Task.Run(async () =>
        {
            try
            {
                var uvPath = UvInstaller.GetUvPath();
                // The installer runs this script, so it is written to disk before setup starts.
                var pythonScript = WhisperEngine.ExtractEmbeddedScript();
                Log.Info("Init", "RecordingSession.Initialize start; pythonScript=" + pythonScript + "; uvPath=" + uvPath);

                var installer = new DependencyInstaller(null, pythonScript, uvPath);

                // FAST PATH: setup already complete AND cached model on disk.
                // Both dependencies and model are already fine — skip the entire
                // setup window flow and go straight to model-load into GPU memory.
                var fastPathReady = installer.CheckUvCache() && installer.CheckCudaLibraries();
                Log.Info("Init", $"Fast-path check: uvCache+cuda ready={fastPathReady}");
                string? modelDir = fastPathReady
                    ? await new ModelStore().TryGetReadyAsync()
                    : null;
                Log.Info("Init", "Fast-path modelDir = " + (modelDir ?? "<null - need setup>"));

                // SLOW PATH: first-run setup (model download, dep install, etc.).
                if (modelDir is null)
                {
                    SetupWindow? setupWindow = null;
                    // The window is created and shown on the UI thread; once InvokeAsync
                    // completes, setupWindow has been assigned, which is what the null-forgiving
                    // use below relies on.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        setupWindow = new SetupWindow();
                        setupWindow.Show();
                        ShowSetup?.Invoke(setupWindow);  // notify App so it can track & close on quit
                    });
                    var installerWithUi = new DependencyInstaller(setupWindow!, pythonScript, uvPath);
                    modelDir = await installerWithUi.EnsureDependenciesAsync();
                    if (modelDir is not null)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            // AllowClose must run before Close, otherwise OnClosing cancels the
                            // close.
                            setupWindow?.AllowClose();
                            setupWindow?.Close();
                        });
                    }
                    else
                    {
                        // Failed — keep window open so user sees error, but block Start.
                        await Application.Current.Dispatcher.InvokeAsync(() => setupWindow?.AllowClose());
                        // This throw lands in the catch below, so _whisper stays null and Start
                        // keeps refusing to record.
                        throw new Exception($"Setup failed — see {Log.Path} for details.");
                    }
                }

                using var vadStream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("Ramble.Assets.silero_vad.onnx")!;
                // Sized from the resource stream length; ReadExactly throws if fewer bytes arrive.
                var vadBytes = new byte[vadStream.Length];
                vadStream.ReadExactly(vadBytes);

                _vad = new SileroVad(vadBytes);
                var sw = Stopwatch.StartNew();
                // _whisper is assigned last, after _vad, because IsModelReady and Start use it as
                // the signal that loading has finished.
                _whisper = new WhisperEngine(modelDir);
                _whisper.ModelStatusChanged += (status) =>
                {
                    Console.WriteLine($"[Model Status] {status}");
                    ModelStatusChanged?.Invoke(status);
                };
                sw.Stop();
                ModelLoaded?.Invoke("large-v3-turbo (CTranslate2)", sw.Elapsed.TotalSeconds);
            }
            catch (Exception ex)
            {
                Log.Error("Init", "RecordingSession.Initialize failed", ex);
                // Always write to Desktop so the user can find it easily.
                var logPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    "ramble-error.txt");
                try { File.WriteAllText(logPath, ex.ToString()); } catch { }
                ModelLoadFailed?.Invoke(ex.ToString());
            }
        });
    }

    // ── Recording lifecycle ───────────────────────────────────────────────────
    public void Start()
    {
        // Until Initialize succeeds this is a no-op, so neither a database row nor a microphone is
        // opened.
        if (_whisper == null)
        {
            Console.WriteLine("(still loading model, please wait…)");
            return;
        }

        // Eagerly load the model into GPU memory in the background
        // so it is ready by the time recording stops.
        _ = Task.Run(async () => {
            try {
                await _whisper.EnsureModelLoadedAsync();
            } catch (Exception ex) {
                Console.WriteLine($"ERROR loading model: {ex.Message}");
            }
        });

        // Every per-recording field is reset here; the VAD thread and the transcription tasks read
        // these fields without locking.
        _vad.Reset();
        _rawQueue = new BlockingCollection<float[]>(2000);
        _results = new ConcurrentQueue<(int, string)>();
        _pendingCount = 0;
        _chunkIdx = 0;
        // Starts signalled so that a recording producing no dispatched chunks does not wait; each
        // Dispatch resets it.
        _allDone = new ManualResetEventSlim(initialState: true);
        InSpeech = false;
        SpeechElapsed = 0;
        _speechSegStart = 0;
        SegmentCount = 0;
        _recordStart = Stopwatch.GetTimestamp();
        _cts = new CancellationTokenSource();

        // A placeholder row is written first so that per-segment saves have a recording id to
        // attach to.
        _recordingId = _db.SaveRecording(DateTime.UtcNow, 0, 0, "[Recording in progress...]", null);

        // Set before starting capture, because the callback discards every chunk until the state
        // is Recording.
        State = RecordingState.Recording;

        // Open mic and wait (up to 500 ms) for the first audio chunk to confirm it's ready,
        // then play the start tone.
        var micReady = new ManualResetEventSlim(initialState: false);
        var firstChunk = true;
        var micStartTime = Stopwatch.GetTimestamp();
        _audio.Start(chunk =>
            {
                if (firstChunk)
                {
                    firstChunk = false;
                    var latency = (Stopwatch.GetTimestamp() - micStartTime) * 1000.0 / Stopwatch.Frequency;
                    Console.WriteLine($"  [Mic ready in {latency:F1}ms]");
                    micReady.Set();
                }
                if (State == RecordingState.Recording)
                    _rawQueue!.TryAdd(chunk);
            });

        // Continues after 500 ms even if no audio has arrived, so a silent or slow microphone only
        // delays the start tone.
        micReady.Wait(millisecondsTimeout: 500);

        // Start VAD consumer thread
        _vadThread = new Thread(VadWorker) { IsBackground = true, Name = "vad-worker" };
        _vadThread.Start();

        _overlay.IsRecording = true;
        _overlay.InSpeech = false;
        _overlay.ShowOverlay();
        PlayStart();
        Console.WriteLine("● Recording…  (tap right-CTRL to stop)");
    }

    public void Stop()
    {
        // Changing the state first makes the capture callback stop queueing chunks before the
        // audio device is stopped.
        State = RecordingState.Transcribing;
        _transcribeStart = Stopwatch.GetTimestamp();
        _overlay.IsRecording = false;
        
        PlayStop();

        var totalWall = (double)(Stopwatch.GetTimestamp() - _recordStart) / Stopwatch.Frequency;
        var speechDur = SpeechElapsed;
        _overlay.ShowTranscribing(speechDur, SegmentCount);
        Console.WriteLine($"■ Stopped ({totalWall:F1}s, {speechDur:F1}s voice) — transcribing…");

        // Stop audio immediately so no more samples arrive
        _audio.Stop();

        // VAD worker detects empty queue and exits naturally
        _cts?.Cancel();

        _ = Task.Run(FinishAsync);
    }

    // ── Transcription completion ──────────────────────────────────────────────
    private async Task FinishAsync()
    {
        // After 10 s this continues even if the worker is still running; _chunkIdx may then be
        // read before the final flush.
        _vadThread?.Join(timeout: TimeSpan.FromSeconds(10));

        // Zero means Dispatch was never called, so the placeholder row is deleted instead of
        // updated.
        if (_chunkIdx == 0)
        {
            Console.WriteLine("(no speech detected)");
            _db.DeleteRecording(_recordingId);
            _overlay.HideOverlay();
            State = RecordingState.Idle;
            return;
        }

        // Waits for at most 120 s; segments that have not finished by then are left out of the
        // joined text.
        _allDone?.Wait(TimeSpan.FromSeconds(120));

        var ordered = _results!.ToArray();
        // Transcription tasks complete out of order, so results are sorted by dispatch index. For
        // example, finishing order 2,0,1 is joined as 0,1,2.
        Array.Sort(ordered, (a, b) => a.idx.CompareTo(b.idx));
        var text = string.Join(" ", ordered.Select(r => r.text)).Trim();

        if (!string.IsNullOrEmpty(text))
        {
            var wallSecs = (double)(Stopwatch.GetTimestamp() - _recordStart) / Stopwatch.Frequency;
            var speechSecs = SpeechElapsed;
            var procMs = (Stopwatch.GetTimestamp() - _transcribeStart) * 1000.0 / Stopwatch.Frequency;

            _db.UpdateRecording(_recordingId, wallSecs, speechSecs, text, procMs);

            TranscriptionDone?.Invoke(wallSecs, speechSecs, procMs);
            Console.WriteLine($"✓ [{wallSecs:F1}s total | {speechSecs:F1}s voice | {SegmentCount} segs]");
            Console.WriteLine("  " + text);
            
            // The clipboard must be set on the UI (STA) thread; pasting waits for that, because
            // Ctrl+V reads the clipboard. While another process holds the clipboard nothing is
            // pasted; the text stays in the history.
            var copied = true;
            try { await Application.Current.Dispatcher.InvokeAsync(() => Clipboard.SetText(text)); }
            catch (ExternalException ex) { copied = false; Log.Error("Session", "Clipboard.SetText failed", ex); }
            _overlay.HideOverlay();
            PlayDone();
            if (copied) PasteText();
        }
        else
        {
            Console.WriteLine("(no speech detected)");
            _overlay.HideOverlay();
        }

        State = RecordingState.Idle;
        Console.WriteLine("tap right-CTRL to record again");
    }

    // ── VAD worker (runs on a dedicated background thread) ────────────────────
    private void VadWorker()
    {
        var pending = new List<float>(VAD_CHUNK * 4);
        var speechBuf = new List<float>(SR * 20);
        var pendAudio = new List<float>(SR * 20);

        // Moves the current speech into pendAudio and dispatches it only when pendAudio reaches
        // SPEECH_FLUSH_S; shorter audio waits for more speech or for the final flush.
        void EndSegment()
        {
            if (_speechSegStart != 0)
            {
                SpeechElapsed += (Stopwatch.GetTimestamp() - _speechSegStart) / (double)Stopwatch.Frequency;
                _speechSegStart = 0;
            }
            InSpeech = false; _overlay.InSpeech = false;
            SegmentCount++;
            pendAudio.AddRange(speechBuf);
            speechBuf.Clear();

            if (pendAudio.Count / (double)SR >= SPEECH_FLUSH_S)
            {
                Dispatch(pendAudio.ToArray());
                pendAudio.Clear();
            }
        }

        while (true)
        {
            float[]? chunk = null;
            try
            {
                // Timeout so we can check cancellation even when stream stops
                _rawQueue!.TryTake(out chunk, 50);
            }
            catch { break; }

            if (chunk is null)
            {
                if (_cts?.IsCancellationRequested == true) break;
                continue;
            }

            pending.AddRange(chunk);

            // Process all complete VAD windows in the batch
            while (pending.Count >= VAD_CHUNK)
            {
                // Audio chunks rarely align with 512 samples; leftover samples stay in pending for
                // the next chunk.
                var frame = pending.GetRange(0, VAD_CHUNK).ToArray();
                pending.RemoveRange(0, VAD_CHUNK);

                var result = _vad!.Process(frame);

                // A new start discards anything in speechBuf, so speech is only kept between a
                // start and an end.
                if (result.HasStart)
                {
                    InSpeech = true;
                    _overlay.InSpeech = true;
                    _speechSegStart = Stopwatch.GetTimestamp();
                    speechBuf.Clear();
                    speechBuf.AddRange(frame);
                }
                else if (result.HasEnd && InSpeech)
                {
                    speechBuf.AddRange(frame);
                    EndSegment();
                }
                else if (InSpeech)
                {
                    speechBuf.AddRange(frame);
                    if (speechBuf.Count / (double)SR >= SPEECH_MAX_S)
                    {
                        // Hard cap — split long monologues into max-15s segments
                        EndSegment();
                        // EndSegment clears InSpeech, so it is restored here to continue capturing
                        // the same monologue as a new segment.
                        InSpeech = true;
                        _overlay.InSpeech = true;
                        _speechSegStart = Stopwatch.GetTimestamp();
                    }
                }
            }
        }

        // Flush any unfinished segment at stop
        InSpeech = false;
        _overlay.InSpeech = false;
        if (speechBuf.Count > 0)
        {
            if (_speechSegStart != 0)
            {
                SpeechElapsed += (Stopwatch.GetTimestamp() - _speechSegStart) / (double)Stopwatch.Frequency;
                _speechSegStart = 0;
            }
            SegmentCount++;
            pendAudio.AddRange(speechBuf);
        }
        if (pendAudio.Count > 0)
            Dispatch(pendAudio.ToArray());
    }

    private void Dispatch(float[] audio)
    {
        // Indices are zero-based and follow dispatch order, which is the order FinishAsync uses to
        // join the results.
        int idx = Interlocked.Increment(ref _chunkIdx) - 1;
        // Under _pendingLock, so a task that has just brought the count to zero cannot set the
        // event after this reset; the task's finally sets it again when the count drops to zero.
        lock (_pendingLock)
        {
            Interlocked.Increment(ref _pendingCount);
            _allDone?.Reset();
        }

        var speechSecs = audio.Length / (double)SR;
        Console.WriteLine($"  → dispatched chunk {idx} ({speechSecs:F1}s speech)");

        _ = Task.Run(async () =>
        {
            try
            {
                var t0 = Stopwatch.GetTimestamp();
                var text = await _whisper!.TranscribeAsync(audio);
                var procMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
                // A failed chunk never enqueues a result, so its text is missing from the joined
                // output while the other chunks still appear.
                _results!.Enqueue((idx, text));
                
                // Save intermediate segment for crash recovery
                _ = Task.Run(() =>
                {
                    try { _db.SaveSegment(_recordingId, idx, text, null); }
                    catch (Exception ex) { Console.WriteLine($"WARNING: Failed to save chunk {idx} to DB: {ex.Message}"); }
                });

                var line = $"[chunk {idx} | {speechSecs:F1}s audio | {procMs:F0}ms proc] {(string.IsNullOrEmpty(text) ? "(silence)" : text)}";
                File.AppendAllText(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ramble", "perf.log"),
                    line + "\n");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR transcribing chunk {idx}: {ex.Message}");
                var errorPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ramble", "error.log");
                File.AppendAllText(errorPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Chunk {idx}:\n{ex}\n\n");
            }
            finally
            {
                // Runs even when transcription throws; otherwise FinishAsync would wait the full
                // 120 s.
                lock (_pendingLock)
                    if (Interlocked.Decrement(ref _pendingCount) == 0)
                        _allDone?.Set();
            }
        });
    }

    public double GetSpeechTime()
    {
        double t = SpeechElapsed;
        // Adds the still-open segment so the overlay timer advances during speech.
        if (InSpeech && _speechSegStart != 0)
            t += (Stopwatch.GetTimestamp() - _speechSegStart) / (double)Stopwatch.Frequency;
        return t;
    }

    private static void PasteText()
    {
        // Paste via clipboard (text already copied in FinishAsync on UI thread)
        const byte VK_CONTROL = 0x11;
        const byte VK_V = 0x56;
        const uint KEYEVENTF_KEYUP = 0x0002;
        // Simulates Ctrl down, V down, V up, Ctrl up; the key-up order releases V before the
        // modifier.
        keybd_event(VK_CONTROL, 0, 0, UIntPtr.Zero);
        keybd_event(VK_V, 0, 0, UIntPtr.Zero);
        keybd_event(VK_V, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        keybd_event(VK_CONTROL, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
    }

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint extra);

    private static void PlayStart() { try { _sndStart.Play(); } catch { } }
    private static void PlayStop() { try { _sndStop.Play(); } catch { } }
    private static void PlayDone() { try { _sndDone.Play(); } catch { } }

    public void Dispose()
    {
        _audio.Dispose();
        _vad?.Dispose();
        _whisper?.Dispose();
        _cts?.Dispose();
    }
}
