/*
 * Runs DependencyInstaller in the temporary home, with the model served by ModelServer. It checks
 * a full first run, a run whose model download fails, and the file-count and CUDA-wheel checks on
 * the uv cache. The constructor clears the models folder and the uv cache, so every test starts as
 * a first run.
 */
using Xunit;

namespace Ramble.Tests;

public class DependencyInstallerTests
{
    public DependencyInstallerTests() => TestHome.Reset();

    private static string UvCache => Path.Combine(TestHome.LocalAppData, "uv", "cache");

    /// <summary>
    /// Passes the embedded transcription script and the uv path from UvInstaller, the same inputs
    /// the installer is given at run time.
    /// </summary>
    private static DependencyInstaller NewInstaller(SetupWindow? window) =>
        new(window, WhisperEngine.ExtractEmbeddedScript(), UvInstaller.GetUvPath());

    [Fact]
    public async Task FirstRunInstallsThroughUvAndDownloadsTheModel()
    {
        using var server = ModelServer.WithAllFiles();
        var window = new SetupWindow();

        var modelDir = await NewInstaller(window).EnsureDependenciesAsync();

        Assert.NotNull(modelDir);
        Assert.True(File.Exists(Path.Combine(modelDir, "model.bin")));
        Assert.Equal(new[] { "step 1", "step 2", "step 3", "all done" }, window.Calls.Where(c => c.StartsWith("step") || c == "all done"));
        Assert.Contains("status Installing dependencies (this may take a few minutes)...", window.Calls);
    }

    [Fact]
    public async Task AFailedDownloadEndsInAnErrorStatusAndNull()
    {
        // A server with no files answers every request with 404. The download therefore fails, and
        // the installer must report this as an ERROR status and return null rather than throw.
        using var server = new ModelServer();
        var window = new SetupWindow();

        Assert.Null(await NewInstaller(window).EnsureDependenciesAsync());
        Assert.StartsWith("status ERROR:", window.Calls.Last());
    }

    [Fact]
    public void TheCacheChecksNeedElevenFilesAndBothCudaWheels()
    {
        var installer = NewInstaller(null);
        var wheels = Path.Combine(UvCache, "wheels");
        Directory.CreateDirectory(wheels);
        // Nine loose files and one wheel make ten files. The second wheel below makes eleven and
        // completes the cuBLAS and cuDNN pair, which flips both checks.
        for (int i = 0; i < 9; i++) File.WriteAllText(Path.Combine(UvCache, $"f{i}"), "");
        File.WriteAllText(Path.Combine(wheels, "nvidia_cublas_cu12-12.4.whl"), "");

        Assert.False(installer.CheckUvCache());
        Assert.False(installer.CheckCudaLibraries());

        File.WriteAllText(Path.Combine(wheels, "nvidia_cudnn_cu12-9.1.whl"), "");
        Assert.True(installer.CheckUvCache());
        Assert.True(installer.CheckCudaLibraries());
    }
}
