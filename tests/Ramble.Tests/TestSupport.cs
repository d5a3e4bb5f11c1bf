/*
 * Shared test support. TestHome moves the home and local data folders into a per-run temporary
 * folder before any test code runs, and clears models and the uv cache between tests. Speech makes
 * 16 kHz float audio with espeak-ng and sox. ModelServer serves in-memory model files over
 * loopback HTTP and points the app's model URL at itself through an environment variable. Because
 * these share process-wide variables and folders, parallel test runs are switched off.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

// The tests share the temporary home folder, the model folder and the uv cache.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ramble.Tests;

internal static class TestHome
{
    /// <summary>
    /// One folder per test process, so separate runs never collide; it is deleted at exit.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "ramble-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// On Linux, .NET resolves the local application data folder from XDG_DATA_HOME, so
    /// Ramble\models and the uv cache land here.
    /// </summary>
    public static string LocalAppData => Path.Combine(Root, ".local", "share");

    /// <summary>
    /// Points ~ and %LOCALAPPDATA% at a temporary folder before any src type reads them, so the
    /// tests never write into the real home.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath answers "" for a folder that does not exist.
        Directory.CreateDirectory(LocalAppData);
        // HOME covers ~, where the tests expect the .ramble log folder.
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalAppData);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // Errors are swallowed so that a file still held open cannot fail process shutdown.
            try { Directory.Delete(Root, recursive: true); } catch { }
        };
    }

    /// <summary>Removes downloaded models and the uv cache between tests.</summary>
    public static void Reset()
    {
        // Only these two folders are removed; databases, logs and the model folders made by
        // WhisperEngineTests stay until exit.
        foreach (var dir in new[] { Path.Combine(LocalAppData, "Ramble", "models"), Path.Combine(LocalAppData, "uv") })
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }
}

/// <summary>Speech from espeak-ng, as 16 kHz mono float samples through sox.</summary>
internal static class Speech
{
    public static float[] Make(string text)
    {
        // GUID-named so that repeated calls never overwrite each other's audio.
        var wav = Path.Combine(TestHome.Root, Guid.NewGuid().ToString("N") + ".wav");
        var raw = Path.ChangeExtension(wav, ".f32");
        Run("espeak-ng", "-w", wav, text);
        // Resamples to 16 kHz mono as headerless raw 32-bit floats, so the bytes map straight onto
        // float samples.
        Run("sox", wav, "-r", "16000", "-c", "1", "-e", "floating-point", "-b", "32", "-t", "raw", raw);
        var bytes = File.ReadAllBytes(raw);
        // Four bytes per sample; a trailing partial sample would be dropped.
        var samples = new float[bytes.Length / 4];
        Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 4);
        return samples;
    }

    private static void Run(string file, params string[] args)
    {
        // Only stderr is redirected, and it is read to the end before WaitForExit so a full pipe
        // cannot stall the child.
        using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardError = true })!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{file} failed: {err}");
    }
}

/// <summary>The model "CDN": serves made-up files on 127.0.0.1; anything else is a 404.</summary>
internal sealed class ModelServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public readonly Dictionary<string, byte[]> Files = new();
    public string BaseUrl { get; }

    public ModelServer()
    {
        // Binding port 0 lets the OS pick a free port, which is then released for HttpListener to
        // use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/model/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // Serves in the background; the discard marks the task as not awaited.
        _ = Task.Run(Serve);
        // ModelStore reads this variable on each EnsureAsync, so downloads come here until Dispose
        // clears it.
        Environment.SetEnvironmentVariable("RAMBLE_MODEL_URL", BaseUrl);
    }

    public static ModelServer WithAllFiles()
    {
        var server = new ModelServer();
        foreach (var name in new[] { "config.json", "preprocessor_config.json", "tokenizer.json", "vocabulary.json" })
            server.Files[name] = System.Text.Encoding.UTF8.GetBytes($"{{\"file\":\"{name}\"}}");
        // 300,000 bytes is larger than one 81,920-byte copy buffer, so the download loop and its
        // progress reports run several times.
        server.Files["model.bin"] = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
        return server;
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Closing the listener makes GetContextAsync throw, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            // Only the last path segment is matched, so any path under the prefix that ends in a
            // known name serves that file.
            var name = ctx.Request.Url!.AbsolutePath.Split('/').Last();
            if (Files.TryGetValue(name, out var body))
            {
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
            }
            else ctx.Response.StatusCode = 404;
            // Closing ends the response; a 404 goes out with an empty body.
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        // Cleared first so that later tests fall back to the default model URL.
        Environment.SetEnvironmentVariable("RAMBLE_MODEL_URL", null);
        _listener.Close();
    }
}
