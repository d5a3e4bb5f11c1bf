/*
 * Names the three phases a recording passes through.
 */
namespace Ramble;

public enum RecordingState
{
    Idle,
    Recording,
    Transcribing
}
