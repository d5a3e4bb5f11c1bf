using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace Ramble;

/// <summary>
/// The CTranslate2 conversion of Whisper large-v3-turbo on disk, one folder per revision in
/// %LOCALAPPDATA%\Ramble\models. A revision is ready once all its files are in place and the
/// marker, written after the last one, exists; a half-downloaded revision is never returned.
/// </summary>
public sealed class ModelStore
{
    private const string Revision = "main";
    private const string DefaultBaseUrl =
        "https://huggingface.co/mobiuslabsgmbh/faster-whisper-large-v3-turbo/resolve/" + Revision + "/";
    private const string ReadyMarker = ".ready";
    private static readonly string[] Files =
        { "config.json", "model.bin", "preprocessor_config.json", "tokenizer.json", "vocabulary.json" };

    /// <summary>
    /// SetupWindow.ReportProgress blocks on the UI thread, so progress is sent at most this often.
    /// </summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(100);

    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    private readonly SetupWindow? _setupWindow;

    private static string ModelsDir => Path.Combine(WhisperEngine.ScriptDir, "models");

    public ModelStore() : this(null) { }

    public ModelStore(SetupWindow? setupWindow) => _setupWindow = setupWindow;

    /// <summary>
    /// The folder of the newest ready revision, or null; never touches the network.
    /// </summary>
    public Task<string?> TryGetReadyAsync() => Task.FromResult(NewestReadyRevision());

    public bool HasAnyReadyRevision() => NewestReadyRevision() != null;

    /// <summary>
    /// Returns a ready revision, downloading the current one first if there is none. Throws on an
    /// HTTP error or a broken transfer, leaving the revision not ready.
    /// </summary>
    public async Task<string> EnsureAsync()
    {
        var ready = NewestReadyRevision();
        if (ready != null) return ready;

        var dir = Path.Combine(ModelsDir, Revision);
        Directory.CreateDirectory(dir);
        var baseUrl = Environment.GetEnvironmentVariable("RAMBLE_MODEL_URL") is { Length: > 0 } url
            ? url.TrimEnd('/') + "/"
            : DefaultBaseUrl;

        foreach (var name in Files)
        {
            Log.Info("ModelStore", $"Downloading {baseUrl}{name}");
            await DownloadAsync(baseUrl + name, Path.Combine(dir, name));
        }
        File.WriteAllText(Path.Combine(dir, ReadyMarker), DateTime.UtcNow.ToString("o"));
        Log.Info("ModelStore", $"Revision {Revision} ready at {dir}");
        return dir;
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string? NewestReadyRevision()
    {
        if (!Directory.Exists(ModelsDir)) return null;
        return Directory.GetDirectories(ModelsDir)
            .Where(d => File.Exists(Path.Combine(d, ReadyMarker)))
            .OrderByDescending(d => File.GetLastWriteTimeUtc(Path.Combine(d, ReadyMarker)))
            .FirstOrDefault();
    }

    /// <summary>
    /// Writes to a temporary name and moves the file into place only once it is complete.
    /// </summary>
    private async Task DownloadAsync(string url, string target)
    {
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var length = response.Content.Headers.ContentLength ?? 0;
        _setupWindow?.BeginDownload(length);

        var temp = target + ".part";
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write))
        {
            var buffer = new byte[81920];
            long done = 0;
            var sinceReport = Stopwatch.StartNew();
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                if (sinceReport.Elapsed >= ProgressInterval)
                {
                    _setupWindow?.ReportProgress(done, length);
                    sinceReport.Restart();
                }
            }
            _setupWindow?.ReportProgress(done, length);
        }
        File.Move(temp, target, overwrite: true);
    }
}
