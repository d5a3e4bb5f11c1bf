/*
 * Runs WhisperEngine end to end through its embedded transcription script. Speech must yield text
 * and silence an empty string, and concurrent callers must share a single load. A notice on stderr
 * at startup must not fail the load, while a missing model folder must fail it with a status. Each
 * engine gets its own folder under the test home as its model path.
 */
using Xunit;

namespace Ramble.Tests;

/// <summary>
/// Through the embedded transcription script, run by the uv and faster-whisper stand-ins.
/// </summary>
public class WhisperEngineTests
{
    private static string ModelDir()
    {
        // Each call gives a distinct empty folder, so engines never share a model path.
        var dir = Path.Combine(TestHome.Root, "model-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public async Task SpeechComesBackAsTextAndSilenceAsEmpty()
    {
        using var engine = new WhisperEngine(ModelDir());

        Assert.NotEqual("", (await engine.TranscribeAsync(Speech.Make("the weather is nice today"))).Trim());
        Assert.Equal("", await engine.TranscribeAsync(new float[16000]));
    }

    [Fact]
    public async Task ConcurrentCallersShareOneLoadAndASecondDisposeIsHarmless()
    {
        var engine = new WhisperEngine(ModelDir());
        var statuses = new List<string>();
        engine.ModelStatusChanged += s => { lock (statuses) statuses.Add(s); };
        var speech = Speech.Make("one two three");

        // Load and transcription start together without awaiting the load first, so
        // TranscribeAsync must join the pending load rather than start a second one. The single
        // loading status checked below proves this.
        var load = engine.EnsureModelLoadedAsync();
        var text = engine.TranscribeAsync(speech);
        await load;

        Assert.NotEqual("", await text);
        Assert.Single(statuses, s => s == "Loading model into memory...");

        // The second Dispose must not throw.
        engine.Dispose();
        engine.Dispose();
    }

    [Fact]
    public async Task ANoticeOnStderrBeforeReadyDoesNotStopTheLoad()
    {
        // Python prints "Invalid -W option ignored" on stderr at startup, before the script runs.
        Environment.SetEnvironmentVariable("PYTHONWARNINGS", "bogus");
        try
        {
            using var engine = new WhisperEngine(ModelDir());
            // The one-minute limit turns a hang into a test failure.
            await engine.EnsureModelLoadedAsync().WaitAsync(TimeSpan.FromSeconds(60));
            Assert.Equal("", await engine.TranscribeAsync(new float[16000]));
        }
        finally { Environment.SetEnvironmentVariable("PYTHONWARNINGS", null); }
    }

    [Fact]
    public async Task AMissingModelFailsTheLoad()
    {
        using var engine = new WhisperEngine(Path.Combine(TestHome.Root, "no-such-model"));
        var statuses = new List<string>();
        engine.ModelStatusChanged += statuses.Add;

        // The path was never created, so the load must throw and report that as its last status.
        await Assert.ThrowsAnyAsync<Exception>(engine.EnsureModelLoadedAsync);
        Assert.StartsWith("Model load failed", statuses.Last());
    }
}
