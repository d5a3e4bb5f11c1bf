/*
 * Exercises Database against a fresh SQLite file per test under the temporary test home. The tests
 * cover saving and listing recordings with their formatted labels, updating and deleting rows
 * along with the count for today, and opening a file whose recordings table lacks the
 * processing-time column. Each test builds its own path, so no test sees another's rows.
 */
using Microsoft.Data.Sqlite;
using Xunit;

namespace Ramble.Tests;

public class DatabaseTests
{
    /// <summary>
    /// Each call gives a new GUID-named file under TestHome.Root, which is deleted with that folder
    /// at process exit.
    /// </summary>
    private static string NewDbPath() => Path.Combine(TestHome.Root, Guid.NewGuid().ToString("N") + ".db");

    [Fact]
    public void SavedRecordingsAreListedNewestFirstWithTheirLabels()
    {
        using var db = new Database(NewDbPath());
        var started = DateTime.UtcNow;
        // 125 s shows as 2m 05s, 65.4 s of speech as 1m 05s voice, and 1234 ms of processing as
        // 1.2s proc.
        db.SaveRecording(started, 125, 65.4, "first words", null, 1234);
        // Both rows share one start time, yet this later row lists first. With no processing time
        // passed, its ProcessLabel is empty.
        db.SaveRecording(started, 59.9, 3, "second words", null);

        var rows = db.GetRecentRecordings();

        Assert.Equal(new[] { "second words", "first words" }, rows.Select(r => r.Transcript));
        var first = rows[1];
        Assert.Equal(started.ToLocalTime().ToString("MMM d, h:mm tt"), first.TimeLabel);
        Assert.Equal("2m 05s", first.DurationLabel);
        Assert.Equal("1m 05s voice", first.SpeechLabel);
        Assert.Equal("1.2s proc", first.ProcessLabel);
        // 59.9 s shows as 59s, so part seconds are cut rather than rounded.
        Assert.Equal("59s", rows[0].DurationLabel);
        Assert.Equal("", rows[0].ProcessLabel);
    }

    [Fact]
    public void UpdateAndDeleteChangeTheListAndTodaysCount()
    {
        using var db = new Database(NewDbPath());
        db.SaveRecording(DateTime.UtcNow.AddDays(-2), 1, 1, "older", null);
        // Only the two rows started now count for today; the one from two days ago does not.
        var kept = db.SaveRecording(DateTime.UtcNow, 0, 0, "[Recording in progress...]", null);
        var dropped = db.SaveRecording(DateTime.UtcNow, 0, 0, "[Recording in progress...]", null);
        Assert.Equal(2, db.GetTodayCount());

        // 900 ms of processing comes back as 0.9s proc.
        db.UpdateRecording(kept, 12, 8, "hello there", 900);
        db.DeleteRecording(dropped);

        var rows = db.GetRecentRecordings();
        Assert.Equal(new[] { "hello there", "older" }, rows.Select(r => r.Transcript));
        Assert.Equal("0.9s proc", rows[0].ProcessLabel);
        Assert.Equal(1, db.GetTodayCount());
    }

    [Fact]
    public void OpeningADatabaseMadeBeforeProcessMsAddsTheColumn()
    {
        var path = NewDbPath();
        // Pooling=False makes the connection really release the file before Database opens it.
        using (var old = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            old.Open();
            using var cmd = old.CreateCommand();
            // A recordings table without the processing-time column, which Database must add on
            // open for the save below to keep 2500 ms.
            cmd.CommandText = @"CREATE TABLE recordings (id INTEGER PRIMARY KEY AUTOINCREMENT,
                started_at TEXT NOT NULL, duration_s REAL, speech_s REAL, transcript TEXT, audio_wav BLOB)";
            cmd.ExecuteNonQuery();
        }

        using var db = new Database(path);
        db.SaveRecording(DateTime.UtcNow, 5, 4, "after migration", null, 2500);

        // 2500 ms reads back as 2.5s proc, so the column exists after opening.
        Assert.Equal("2.5s proc", Assert.Single(db.GetRecentRecordings()).ProcessLabel);
    }
}
