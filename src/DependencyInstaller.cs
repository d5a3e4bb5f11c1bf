/*
 * Prepares the speech runtime in three steps reported to an optional setup window. It checks the
 * uv package cache, checks for two CUDA wheels in that cache, and runs the Python script through
 * uv if either is missing. Then it asks a ModelStore for the model directory.
 * EnsureDependenciesAsync returns that directory. On any exception it logs, shows the message and
 * returns null instead of throwing. Both cache checks walk the per-user cache folder lazily, with
 * a stack-based enumerator that skips unreadable directories.
 */
using System.Diagnostics;
using System.IO;

namespace Ramble;

public class DependencyInstaller
{
    private readonly SetupWindow? _setupWindow;
    private readonly string _pythonScript;
    private readonly string _uvPath;
    private readonly ModelStore _modelStore;

    /// <summary>
    /// setupWindow may be null; every UI call uses ?., so the same steps run with no window. The
    /// ModelStore gets the same window.
    /// </summary>
    public DependencyInstaller(SetupWindow? setupWindow, string pythonScript, string uvPath)
    {
        _setupWindow = setupWindow;
        _pythonScript = pythonScript;
        _uvPath = uvPath;
        _modelStore = new ModelStore(setupWindow);
    }

    public async Task<string?> EnsureDependenciesAsync()
    {
        Log.Info("DepInstall", "EnsureDependenciesAsync start");
        try
        {
            // Step 1: Check if uv cache exists (indicates Python env already set up)
            _setupWindow?.SetActiveStep(1);
            _setupWindow?.SetStatus("Checking Python environment...");

            // Both check results are kept, because together they decide below whether uv has to
            // run.
            bool uvCacheExists = CheckUvCache();
            Log.Info("DepInstall", $"Step 1: uvCacheExists={uvCacheExists}");
            if (uvCacheExists)
            {
                _setupWindow?.SetStatus("Python environment found (skipping download)");
                // A short pause keeps the "found" message on screen before the next step replaces
                // it.
                await Task.Delay(500);
            }
            else
            {
                _setupWindow?.SetStatus("Downloading Python + packages (~200 MB)...");
                _setupWindow?.BeginDownload(209715200);
            }

            // Step 2: Check if CUDA libraries exist
            _setupWindow?.SetActiveStep(2);
            _setupWindow?.SetStatus("Checking CUDA libraries...");

            bool cudaExists = CheckCudaLibraries();
            Log.Info("DepInstall", $"Step 2: cudaExists={cudaExists}");
            if (cudaExists)
            {
                _setupWindow?.SetStatus("CUDA libraries found (skipping download)");
                await Task.Delay(500);
            }
            else
            {
                _setupWindow?.SetStatus("Downloading CUDA libraries (~1.2 GB)...");
                _setupWindow?.BeginDownload(1258291200);
            }

            // Install uv dependencies if needed
            if (!uvCacheExists || !cudaExists)
            {
                _setupWindow?.SetStatus("Installing dependencies (this may take a few minutes)...");
                // One uv run covers either missing part, so it happens once even when both checks
                // fail.
                await RunUvInstallAsync();
            }

            // Step 3: Whisper model
            _setupWindow?.SetActiveStep(3);
            _setupWindow?.SetStatus("Checking Whisper model...");
            Log.Info("DepInstall", "Step 3: ensuring model from CDN");
            // The ModelStore supplies the model directory that this method returns on success.
            var modelDir = await _modelStore.EnsureAsync();
            Log.Info("DepInstall", $"Step 3: model ready at {modelDir}");

            _setupWindow?.SetAllDone();
            await Task.Delay(1000);

            return modelDir;
        }
        catch (Exception ex)
        {
            Log.Error("DepInstall", "EnsureDependenciesAsync failed", ex);
            _setupWindow?.SetStatus($"ERROR: {ex.Message}");
            // Null is the failure signal to the caller; the error text is already in the log and
            // on the window.
            return null;
        }
    }

    /// <summary>
    /// Check if uv cache directory exists with sufficient files (indicates Python env is set up).
    /// </summary>
    public bool CheckUvCache()
    {
        // Check for uv cache in LocalAppData
        var uvCachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "uv", "cache");

        if (!Directory.Exists(uvCachePath))
            return false;

        // Quick check: if directory has >10 files, assume it's set up
        var fileCount = 0;
        // Returns true as soon as an 11th file appears, so no more than 11 paths are read. Ten or
        // fewer files, or an empty cache, give false.
        foreach (var _ in SafeEnumerateFiles(uvCachePath, "*"))
        {
            if (++fileCount > 10) return true;
        }
        return false;
    }

    /// <summary>
    /// Check if CUDA libraries (nvidia_cublas_cu12, nvidia_cudnn_cu12) are in uv cache.
    /// </summary>
    public bool CheckCudaLibraries()
    {
        var uvCachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "uv", "cache");

        if (!Directory.Exists(uvCachePath))
            return false;

        // Look for both CUDA wheels in the cache.
        bool foundCublas = false;
        bool foundCudnn = false;

        // The match is on the full path, so the name may come from a folder as well as the file
        // name. Finding both names in any order returns true early.
        foreach (var file in SafeEnumerateFiles(uvCachePath, "*.whl"))
        {
            if (!foundCublas && file.Contains("nvidia_cublas"))
                foundCublas = true;
            if (!foundCudnn && file.Contains("nvidia_cudnn"))
                foundCudnn = true;

            if (foundCublas && foundCudnn)
                return true;
        }

        return false;
    }

    /// <summary>
    /// True if any model revision is already available.
    /// </summary>
    public bool HasReadyModel() => _modelStore.HasAnyReadyRevision();

    /// <summary>
    /// Walks the tree depth-first with an explicit stack and yields each file lazily, so a caller
    /// that stops early saves the rest of the walk. A directory whose files cannot be listed is
    /// skipped with all its subdirectories, because continue comes before GetDirectories.
    /// </summary>
    private static IEnumerable<string> SafeEnumerateFiles(string root, string pattern)
    {
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            string[] files;
            try { files = Directory.GetFiles(dir, pattern); }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }

            foreach (var f in files) yield return f;

            string[] subdirs;
            try { subdirs = Directory.GetDirectories(dir); }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            foreach (var sd in subdirs) stack.Push(sd);
        }
    }

    /// <summary>
    /// Starts uv as "run --script" on the script. uv sets up the script's dependencies before
    /// running it. The trailing --help goes to the script itself, so once the environment is ready
    /// it only prints help and exits.
    /// </summary>
    private async Task RunUvInstallAsync()
    {
        var psi = new ProcessStartInfo
        {
            FileName = _uvPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(_pythonScript)!
        };
        psi.ArgumentList.Add("run");
        psi.ArgumentList.Add("--script");
        psi.ArgumentList.Add(_pythonScript);
        psi.ArgumentList.Add("--help");

        using var process = new Process { StartInfo = psi };
        process.Start();

        // Both streams are read at the same time before the wait for exit, so a full stdout or
        // stderr pipe cannot stall the child. Stdout is read only to drain it.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        await outputTask;
        var error = await errorTask;

        await process.WaitForExitAsync();

        // Exit code 0 is expected when help is shown
        if (process.ExitCode != 0 && !error.Contains("usage:"))
        {
            throw new Exception($"Failed to install dependencies: {error}");
        }
    }
}
