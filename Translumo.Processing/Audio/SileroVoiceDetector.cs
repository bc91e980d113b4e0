using System;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Translumo.Processing.Audio;

/// <summary>
/// Frame-level speech/voice detector backed by the Silero VAD ONNX model: one
/// 512-sample window of 16 kHz mono plus a streaming state tensor in, one speech
/// probability plus the next state out.
/// </summary>
public sealed class SileroVoiceDetector : IDisposable
{
    /// <summary>Window size expected by the model at 16 kHz (32 ms).</summary>
    public const int WindowSamples = 512;

    /// <summary>
    /// Each inference sees the last 64 samples of the previous window in front of the new 512: 576
    /// floats in total.
    /// </summary>
    private const int ContextSamples = 64;
    public const int SampleRate = 16000;
    private const string ResourceName = "Translumo.Processing.Audio.silero_vad.onnx";

    private readonly InferenceSession _session;
    /// <summary>
    /// The recurrent state has shape [2, 1, 128], which is 256 floats. It carries over from one
    /// window to the next.
    /// </summary>
    private readonly float[] _state = new float[2 * 1 * 128];
    private readonly float[] _input = new float[ContextSamples + WindowSamples];
    /// <summary>
    /// A scalar (rank-0) tensor holding the 16 kHz rate, reused for every call.
    /// </summary>
    private readonly DenseTensor<long> _sampleRate = new(new long[] { SampleRate }, Array.Empty<int>());

    private SileroVoiceDetector(InferenceSession session)
    {
        _session = session;
    }

    /// <summary>
    /// Tries to load the embedded model. Returns null when the resource or the ONNX
    /// runtime is unavailable.
    /// </summary>
    public static SileroVoiceDetector? TryCreate(ILogger? logger)
    {
        try
        {
            using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            if (resource == null)
            {
                logger?.LogWarning("Silero VAD model resource '{Resource}' is missing; strict voice filter unavailable.", ResourceName);
                return null;
            }

            using var buffer = new MemoryStream();
            resource.CopyTo(buffer);

            // A single thread for each of the two thread settings keeps the cost of inferring one
            // 32 ms window small.
            var options = new SessionOptions
            {
                InterOpNumThreads = 1,
                IntraOpNumThreads = 1,
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL
            };
            var detector = new SileroVoiceDetector(new InferenceSession(buffer.ToArray(), options));
            // Clears the state and the context so the first window starts from zeros.
            detector.Reset();
            return detector;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Failed to load Silero VAD; strict voice filter unavailable, falling back to the energy-based detector.");
            return null;
        }
    }

    /// <summary>Clears the recurrent state; call when the audio stream restarts.</summary>
    public void Reset()
    {
        // The context is also cleared, so after a reset the first window is preceded by 64 zero
        // samples.
        Array.Clear(_state, 0, _state.Length);
        Array.Clear(_input, 0, _input.Length);
    }

    /// <summary>
    /// Runs the model on the window starting at <paramref name="offset"/> and returns the
    /// speech probability. Not reentrant — call from one thread only.
    /// </summary>
    public float Process(float[] samples, int offset)
    {
        if (samples == null || offset < 0 || offset + WindowSamples > samples.Length)
        {
            throw new ArgumentException("Silero VAD needs exactly 512 samples per window.");
        }

        // Shifts the tail of the previous window (input positions 512 to 575) to the front as
        // context before copying the new window in.
        Array.Copy(_input, WindowSamples, _input, 0, ContextSamples);
        Array.Copy(samples, offset, _input, ContextSamples, WindowSamples);

        var inputs = new[]
        {
            NamedOnnxValue.CreateFromTensor("input", new DenseTensor<float>(_input, new[] { 1, _input.Length })),
            NamedOnnxValue.CreateFromTensor("state", new DenseTensor<float>((float[])_state.Clone(), new[] { 2, 1, 128 })),
            NamedOnnxValue.CreateFromTensor("sr", _sampleRate)
        };

        using var results = _session.Run(inputs);
        // Stays 0 if the model produces no output named "output".
        var probability = 0f;
        foreach (var result in results)
        {
            if (result.Name == "output")
            {
                probability = result.AsTensor<float>().GetValue(0);
            }
            else if (result.Name == "stateN")
            {
                var tensor = result.AsTensor<float>();
                for (var i = 0; i < _state.Length; i++)
                {
                    _state[i] = tensor.GetValue(i);
                }
            }
        }

        return probability;
    }

    public void Dispose()
    {
        _session?.Dispose();
    }
}
