namespace Ramble;

/// <summary>
/// One line of the history list, already formatted by Database.GetRecentRecordings; properties
/// rather than fields so that a view can bind them.
/// </summary>
public sealed class RecordingRow
{
    public long Id { get; init; }
    public string TimeLabel { get; init; } = "";
    public string DurationLabel { get; init; } = "";
    public string SpeechLabel { get; init; } = "";
    public string ProcessLabel { get; init; } = "";
    public string Transcript { get; init; } = "";
}
