using System.IO;

namespace Ramble;

/// <summary>
/// Tiny file logger. Writes to ~/.ramble/ramble-YYYY-MM-DD.log.
/// Thread-safe; appends after every write so a hard crash still preserves
/// what happened up to that point.
///
/// Used instead of Console.WriteLine for structured errors because the WPF
/// app has no console attached (OutputType=WinExe).
/// </summary>
public static class Log
{
    private static readonly string LogDir = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ramble");

    private static readonly object _lock = new();
    private static string _currentDate = "";
    private static string _currentPath = "";
    private const int RetentionDays = 7;

    public static string Path
    {
        get
        {
            // Reading Path can roll the log over to a new day, so it takes the same lock as
            // writing.
            lock (_lock) { EnsureRotated(); return _currentPath; }
        }
    }

    public static void Info (string component, string message) => Write("INFO ", component, message);
    public static void Warn (string component, string message) => Write("WARN ", component, message);
    public static void Error(string component, string message, Exception? ex = null)
        => Write("ERROR", component, ex != null ? $"{message}\n{ex}" : message);
    public static void Debug(string component, string message) => Write("DEBUG", component, message);

    private static void Write(string level, string component, string message)
    {
        // The timestamp is taken outside the lock, so concurrent lines can be written slightly out
        // of order.
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] [{component}] {message}";
        try
        {
            lock (_lock)
            {
                EnsureRotated();
                // The header is written once per process, not once per day; after midnight the new
                // file has no header.
                if (!_sessionHeaderWritten)
                {
                    File.AppendAllText(_currentPath, $"{Environment.NewLine}===== Ramble session started {DateTime.Now:yyyy-MM-dd HH:mm:ss} | PID {Environment.ProcessId} ====={Environment.NewLine}");
                    _sessionHeaderWritten = true;
                }
                File.AppendAllText(_currentPath, line + Environment.NewLine);
            }
        }
        catch
        {
            // Logging must never crash the app.
        }
        // Also mirror to Console for `dotnet run` flows. In a packaged WinExe
        // this is a no-op; in dev it shows up in the terminal.
        try { Console.WriteLine(line); } catch { }
    }

    private static bool _sessionHeaderWritten;

    /// <summary>
    /// Must be called while holding _lock. On the first call _currentDate is empty, so the path is
    /// always set and old files are trimmed at startup.
    /// </summary>
    private static void EnsureRotated()
    {
        var dateStr = DateTime.Now.ToString("yyyy-MM-dd");
        if (dateStr == _currentDate) return;
        _currentDate = dateStr;
        _currentPath = System.IO.Path.Combine(LogDir, "ramble-" + dateStr + ".log");
        Directory.CreateDirectory(LogDir);

        // Trim files older than RetentionDays — cheap on every rotation.
        try
        {
            // Files last written before midnight seven days ago are deleted, including the current
            // day's file only if it has gone stale.
            var cutoff = DateTime.Now.Date.AddDays(-RetentionDays);
            foreach (var f in Directory.EnumerateFiles(LogDir, "ramble-*.log"))
            {
                // Each delete is guarded on its own, so one locked file does not stop the others
                // from being trimmed.
                try { if (File.GetLastWriteTime(f) < cutoff) File.Delete(f); } catch { }
            }
        }
        catch { }
    }
}
