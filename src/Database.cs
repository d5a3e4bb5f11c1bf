/*
 * Stores recordings and their numbered segments in a SQLite file. The connection is opened once in
 * the constructor and stays open until Dispose. Each method runs one parameterized command on it.
 * SaveRecording returns the new row id, and UpdateRecording, DeleteRecording and SaveSegment use
 * that id to address the same recording later. Reads turn rows into display-ready labels, and
 * start times are kept as round-trip ISO 8601 text.
 */
using Microsoft.Data.Sqlite;

namespace Ramble;

public sealed class Database : IDisposable
{
    /// <summary>
    /// The one connection for this object's lifetime; every command below is created on it.
    /// </summary>
    private readonly SqliteConnection _conn;

    public Database(string path)
    {
        // With no mode set, SQLite creates the file at this path if it does not exist.
        _conn = new SqliteConnection($"Data Source={path}");
        _conn.Open();
        // Runs before any other method can use the connection, so both tables exist afterwards.
        InitSchema();
    }

    private void InitSchema()
    {
        using var cmd = _conn.CreateCommand();
        // IF NOT EXISTS lets this run on every start without touching existing tables or rows.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS recordings (
                id           INTEGER PRIMARY KEY AUTOINCREMENT,
                started_at   TEXT    NOT NULL,
                duration_s   REAL,
                speech_s     REAL,
                transcript   TEXT,
                audio_wav    BLOB,
                process_ms   REAL
            );
            CREATE TABLE IF NOT EXISTS segments (
                id           INTEGER PRIMARY KEY AUTOINCREMENT,
                recording_id INTEGER REFERENCES recordings(id) ON DELETE CASCADE,
                idx          INTEGER NOT NULL,
                transcript   TEXT,
                audio_wav    BLOB
            );";
        cmd.ExecuteNonQuery();

        // Migration: Add process_ms column if it doesn't exist (for existing databases)
        try
        {
            // A new database already gets process_ms from the CREATE above, so this ALTER fails
            // and the error is swallowed. An older table without the column gains it here.
            using var migration = _conn.CreateCommand();
            migration.CommandText = "ALTER TABLE recordings ADD COLUMN process_ms REAL";
            migration.ExecuteNonQuery();
        }
        catch (SqliteException)
        {
            // Column already exists, ignore
        }
    }

    /// <summary>
    /// Inserts one row and returns its id. Null audio or processing time is stored as SQL NULL. The
    /// start time is written in the round-trip "o" format.
    /// </summary>
    public long SaveRecording(DateTime startedAt, double durationS, double speechS, string transcript, byte[]? audioWav, double? processMs = null)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"
            INSERT INTO recordings (started_at, duration_s, speech_s, transcript, audio_wav, process_ms)
            VALUES ($ts, $dur, $sp, $tx, $av, $pm);
            SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$ts",  startedAt.ToString("o"));
        cmd.Parameters.AddWithValue("$dur", durationS);
        cmd.Parameters.AddWithValue("$sp",  speechS);
        cmd.Parameters.AddWithValue("$tx",  transcript);
        cmd.Parameters.AddWithValue("$av",  (object?)audioWav ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$pm",  (object?)processMs ?? DBNull.Value);
        // ExecuteScalar yields the result of the trailing SELECT, the id SQLite just assigned,
        // boxed as a long.
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Overwrites the timing and transcript fields of one row and leaves its audio as it is. A null
    /// processMs clears the column, and an unknown id changes nothing.
    /// </summary>
    public void UpdateRecording(long recordingId, double durationS, double speechS, string transcript, double? processMs = null)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"
            UPDATE recordings
            SET duration_s = $dur, speech_s = $sp, transcript = $tx, process_ms = $pm
            WHERE id = $id";
        cmd.Parameters.AddWithValue("$id",  recordingId);
        cmd.Parameters.AddWithValue("$dur", durationS);
        cmd.Parameters.AddWithValue("$sp",  speechS);
        cmd.Parameters.AddWithValue("$tx",  transcript);
        cmd.Parameters.AddWithValue("$pm",  (object?)processMs ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public void DeleteRecording(long recordingId)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "DELETE FROM recordings WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", recordingId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// idx is the caller's ordering of segments within a recording. It is stored as given, with no
    /// uniqueness check.
    /// </summary>
    public void SaveSegment(long recordingId, int idx, string transcript, byte[]? audioWav)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"
            INSERT INTO segments (recording_id, idx, transcript, audio_wav)
            VALUES ($rid, $idx, $tx, $av)";
        cmd.Parameters.AddWithValue("$rid", recordingId);
        cmd.Parameters.AddWithValue("$idx", idx);
        cmd.Parameters.AddWithValue("$tx",  transcript);
        cmd.Parameters.AddWithValue("$av",  (object?)audioWav ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Newest first by id, capped at limit rows; an empty table gives an empty list.
    /// </summary>
    public List<RecordingRow> GetRecentRecordings(int limit = 50)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"
            SELECT id, started_at, duration_s, speech_s, transcript, process_ms
            FROM recordings
            ORDER BY id DESC
            LIMIT $limit";
        cmd.Parameters.AddWithValue("$limit", limit);

        var results = new List<RecordingRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var dt = DateTime.Parse(reader.GetString(1));
            // NULL numbers read as 0 and a NULL transcript as empty, so each label below always
            // has a value.
            var dur = reader.IsDBNull(2) ? 0.0 : reader.GetDouble(2);
            var speech = reader.IsDBNull(3) ? 0.0 : reader.GetDouble(3);
            var tx = reader.IsDBNull(4) ? "" : reader.GetString(4);
            var procMs = reader.IsDBNull(5) ? 0.0 : reader.GetDouble(5);

            results.Add(new RecordingRow
            {
                Id            = reader.GetInt64(0),
                TimeLabel     = dt.ToLocalTime().ToString("MMM d, h:mm tt"),
                DurationLabel = FormatTime(dur),
                SpeechLabel   = FormatTime(speech) + " voice",
                ProcessLabel  = procMs > 0 ? $"{procMs/1000:F1}s proc" : "",
                Transcript    = tx
            });
        }
        return results;
    }

    public int GetTodayCount()
    {
        using var cmd = _conn.CreateCommand();
        // In SQLite, date('now') is the current UTC date. The comparison uses the date SQLite
        // derives from the stored text.
        cmd.CommandText = @"
            SELECT COUNT(*) FROM recordings
            WHERE date(started_at) = date('now')";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Truncates to whole seconds. Example: 125.7 gives 125, which is 2 minutes and 5 seconds, so
    /// "2m 05s". 42.9 gives "42s".
    /// </summary>
    private static string FormatTime(double secs)
    {
        int s = (int)secs;
        return s >= 60 ? $"{s/60}m {s%60:D2}s" : $"{s}s";
    }

    public void Dispose() => _conn.Dispose();
}
