/*
 * Feeds the embedded Silero VAD model fixed-size chunks of synthesized speech placed between
 * one-second silences. It expects exactly one speech start and one end, and no events for pure
 * silence after Reset.
 */
using Xunit;

namespace Ramble.Tests;

public class SileroVadTests
{
    private static SileroVad LoadEmbeddedModel()
    {
        using var stream = typeof(SileroVad).Assembly.GetManifestResourceStream("Ramble.Assets.silero_vad.onnx")!;
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return new SileroVad(bytes);
    }

    private static List<string> Events(SileroVad vad, float[] audio)
    {
        var events = new List<string>();
        // Process is given exactly Chunk samples each time, so any tail shorter than one chunk is
        // dropped.
        for (int i = 0; i + SileroVad.Chunk <= audio.Length; i += SileroVad.Chunk)
        {
            var result = vad.Process(audio[i..(i + SileroVad.Chunk)]);
            if (result.HasStart) events.Add("start");
            if (result.HasEnd) events.Add("end");
        }
        return events;
    }

    [Fact]
    public void SpeechGivesOneStartThenOneEndAndSilenceGivesNeither()
    {
        using var vad = LoadEmbeddedModel();
        // One second of silence at 16 kHz.
        var silence = new float[16000];
        var audio = silence.Concat(Speech.Make("hello, this is a short dictation test")).Concat(silence).ToArray();

        Assert.Equal(new[] { "start", "end" }, Events(vad, audio));

        // Clears the state left by the previous audio so the silence run starts fresh.
        vad.Reset();
        Assert.Empty(Events(vad, new float[16000 * 3]));
    }
}
