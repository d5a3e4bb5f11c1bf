namespace Ramble;

/// <summary>
/// Test double of the WPF SetupWindow with the methods that DependencyInstaller and ModelStore
/// call; it records each call in order.
/// </summary>
public class SetupWindow
{
    public readonly List<string> Calls = new();

    public void SetActiveStep(int step) => Calls.Add($"step {step}");
    public void SetAllDone() => Calls.Add("all done");
    public void BeginDownload(long totalBytes) => Calls.Add($"begin {totalBytes}");
    public void ReportProgress(long bytesDownloaded, long total) => Calls.Add($"progress {bytesDownloaded}/{total}");
    public void SetStatus(string msg) => Calls.Add("status " + msg);
}
