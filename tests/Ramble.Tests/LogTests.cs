/*
 * Checks the file logger. An entry must land in a dated file under .ramble in the test home,
 * tagged with level and component. A change of day must delete logs older than seven days and keep
 * newer ones.
 */
using System.Reflection;
using Xunit;

namespace Ramble.Tests;

public class LogTests
{
    [Fact]
    public void InfoLandsInTheDailyFileWithLevelAndComponent()
    {
        Log.Info("LogTest", "hello from the test");

        Assert.Equal(Path.Combine(TestHome.Root, ".ramble", $"ramble-{DateTime.Now:yyyy-MM-dd}.log"), Log.Path);
        Assert.Contains(File.ReadAllLines(Log.Path), l => l.EndsWith("[INFO ] [LogTest] hello from the test"));
    }

    [Fact]
    public void ANewDayKeepsSevenDaysOfLogs()
    {
        var dir = Path.GetDirectoryName(Log.Path)!;
        var stale = Path.Combine(dir, "ramble-2000-01-01.log");
        var recent = Path.Combine(dir, "ramble-2000-01-02.log");
        File.WriteAllText(stale, "old");
        File.WriteAllText(recent, "recent");
        // Eight days old must be deleted; six days old must stay.
        File.SetLastWriteTime(stale, DateTime.Now.Date.AddDays(-8));
        File.SetLastWriteTime(recent, DateTime.Now.Date.AddDays(-6));

        // The logger rolls over when the date changes; forget today's date to make it roll now.
        typeof(Log).GetField("_currentDate", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, "");
        // This call sees the blank date, rolls over to today and prunes the folder.
        Log.Info("LogTest", "next day");

        Assert.False(File.Exists(stale));
        Assert.True(File.Exists(recent));
    }
}
