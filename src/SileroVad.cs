/*
 * Runs a voice-activity ONNX model on 512-sample chunks and turns each chunk's speech probability
 * into start and end events. Process expects consecutive chunks of one stream. Each call prepends
 * the previous input's last 64 samples and feeds back the model's recurrent state, both kept in
 * fields. Reset clears them for a new stream.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ramble;
/// <summary>
/// Silero VAD v5 state machine — ONNX inference on raw 512-sample chunks
/// </summary>
public sealed class SileroVad : IDisposable
{
    public const int Chunk = 512;

    private readonly InferenceSession _sess;
    private readonly float _threshold, _negThreshold;
    private readonly int _minSilenceSamp, _speechPadSamp;
    private readonly float[] _state = new float[2 * 1 * 128];
    private readonly float[] _context = new float[64];
    private bool _triggered;
    private int _tempEnd, _currentSample;

    public SileroVad(byte[] onnxBytes, float threshold = 0.5f,
                     int minSilenceMs = 300, int speechPadMs = 30, int sr = 16000)
    {
        var opts = new SessionOptions { InterOpNumThreads = 1, IntraOpNumThreads = 1 };
        _sess = new InferenceSession(onnxBytes, opts);
        _threshold = threshold;
        // Lower exit threshold for hysteresis: a threshold of 0.5 gives 0.35, floored at 0.01.
        _negThreshold = Math.Max(threshold - 0.15f, 0.01f);
        // At 300 ms and 16000 Hz this is 4800 samples.
        _minSilenceSamp = sr * minSilenceMs / 1000;
        _speechPadSamp = sr * speechPadMs / 1000;
    }

    public VadResult Process(float[] chunk)
    {
        // 64 context samples plus the chunk give 576 floats. A chunk longer than 512 makes CopyTo
        // throw.
        var input = new float[Chunk + 64];
        _context.CopyTo(input, 0);
        chunk.CopyTo(input, 64);

        var t = new DenseTensor<float>(input,
            new[] { 1, Chunk + 64 });
        var sr = new DenseTensor<long>(new[] { 16_000L },
            new[] { 1 });
        var stateTensor = new DenseTensor<float>(_state,
            new[] { 2, 1, 128 });

        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("input", t),
            NamedOnnxValue.CreateFromTensor("sr",    sr),
            NamedOnnxValue.CreateFromTensor("state", stateTensor),
        };

        using var results = _sess.Run(inputs);
        var prob = results.First(r => r.Name == "output").AsTensor<float>()[0, 0];
        var newState = results.First(r => r.Name == "stateN").AsTensor<float>().ToArray();
        newState.CopyTo(_state, 0);

        // The tail of this input becomes the context for the next call.
        Array.Copy(input, input.Length - 64, _context, 0, 64);
        _currentSample += Chunk;

        if (prob >= _threshold)
        {
            // A speech chunk cancels any pending silence.
            if (_tempEnd != 0) _tempEnd = 0;
            // HasStart is reported only on the transition into speech.
            if (!_triggered) { _triggered = true; return new VadResult(true, false); }
        }
        else if (prob < _negThreshold && _triggered)
        {
            // Silence is timed from the first quiet chunk. If tempEnd is 5120, the end is reported
            // at sample 10240 (5120 ≥ 4800).
            if (_tempEnd == 0) _tempEnd = _currentSample;
            if (_currentSample - _tempEnd < _minSilenceSamp)
                return new VadResult(false, false);

            _tempEnd = 0;
            _triggered = false;
            return new VadResult(false, true);
        }

        // Continuing speech, or probabilities between the two thresholds, produce no event.
        return new VadResult(false, false);
    }

    public void Reset()
    {
        Array.Clear(_state, 0, _state.Length);
        Array.Clear(_context, 0, _context.Length);
        _triggered = false;
        _tempEnd = 0;
        _currentSample = 0;
    }

    public void Dispose() => _sess.Dispose();

    public record VadResult(bool HasStart, bool HasEnd);
}
