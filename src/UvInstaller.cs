using System;
using System.IO;
using System.Threading.Tasks;

namespace Ramble;

/// <summary>
/// Gets bundled uv.exe from Assets folder.
/// </summary>
public static class UvInstaller
{
    /// <summary>
    /// Throws instead of returning null, so callers can rely on the path existing when they get
    /// one.
    /// </summary>
    public static string GetUvPath()
    {
        // Use bundled uv from Assets folder
        var uvExe = Path.Combine(AppContext.BaseDirectory, "Assets", "uv.exe");
        
        if (File.Exists(uvExe))
        {
            return uvExe;
        }

        // Fallback: uv not bundled properly
        throw new FileNotFoundException($"Bundled uv.exe not found at: {uvExe}");
    }

    /// <summary>
    /// Only verifies the bundled executable and reports its path; it never downloads anything.
    /// </summary>
    public static async Task EnsureInstalledAsync(Action<string>? onProgress = null)
    {
        // This is now a no-op since uv is bundled
        var uvPath = GetUvPath();
        onProgress?.Invoke($"Using bundled uv at: {uvPath}");
        await Task.CompletedTask;
    }
}
