/*
 * Tests what GameAudioCaptureService sends to its segment callback while it plays a WAV file as
 * the speaker loopback.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Translumo.Processing.Audio;
using Translumo.Translation.Configuration;
using Xunit;
using static GamersTranslate.Tests.TestAudio;

namespace GamersTranslate.Tests
{
    /// <summary>
    /// What the capture sends on: the energy detector, or the Silero voice detector when the
    /// strict filter is on.
    /// </summary>
    public class VoiceDetectorTests
    {
        [Fact]
        public void TheStrictFilterModelIsEmbedded()
        {
            // Passing null still yields a detector, which shows the model ships inside the
            // assembly.
            using var detector = SileroVoiceDetector.TryCreate(null);

            Assert.NotNull(detector);
            // One window of zeros must score below 0.5, so silence counts as non-speech.
            Assert.True(detector.Process(new float[SileroVoiceDetector.WindowSamples], 0) < 0.5f);
        }

        [Theory]
        [InlineData(true, "speech", true)]
        [InlineData(true, "tone", false)]
        [InlineData(true, "silence", false)]
        [InlineData(false, "speech", true)]
        [InlineData(false, "tone", true)]
        [InlineData(false, "silence", false)]
        public async Task OnlySpeechIsSentWhenTheStrictFilterIsOn(bool strict, string sound, bool sent)
        {
            var audio = sound == "speech" ? Speech(LowVoice, FirstLine) : sound == "tone" ? Tone(3) : Silence(3);

            // One second of trailing silence follows the sound, and capture runs 3000 ms before it
            // stops.
            var segments = await CaptureAsync(strict, Wav(audio, Silence(1)), 3000);

            // With the strict filter off, a steady tone is sent like speech; with it on, only
            // speech is sent.
            Assert.Equal(sent, segments.Count > 0);
        }

        [Fact]
        public async Task StopSendsTheSpeechCapturedSoFar()
        {
            var sentBeforeStop = 0;
            // Both lines joined make one long utterance, and it is still playing when the capture
            // stops after about 1500 ms.
            var segments = await CaptureAsync(false, Wav(Speech(LowVoice, FirstLine + ", " + SecondLine)), 1500, sent => sentBeforeStop = sent);

            // Stop must send exactly one more segment, the speech buffered but not yet sent.
            Assert.Equal(sentBeforeStop + 1, segments.Count);
        }

        private static async Task<ConcurrentQueue<byte[]>> CaptureAsync(bool strict, string wav, int milliseconds, Action<int> beforeStop = null)
        {
            var segments = new ConcurrentQueue<byte[]>();
            // The capture plays this file as the speakers' output for RenderLoopback.
            Environment.SetEnvironmentVariable("STANDIN_SPEAKERS_WAV", wav);
            // The callback only queues the bytes and ignores the speaker and sequence arguments.
            using var capture = new GameAudioCaptureService((bytes, speaker, sequence) =>
            {
                segments.Enqueue(bytes);
                return Task.CompletedTask;
            }, NullLogger.Instance) { StrictVoiceFilter = strict };

            capture.Start(AudioCaptureSourceType.RenderLoopback);
            await Task.Delay(milliseconds);
            // The extra 200 ms before counting lets segments already in flight arrive, and the 200
            // ms after Stop lets the flushed segment arrive.
            await Task.Delay(200);
            beforeStop?.Invoke(segments.Count);
            capture.Stop();
            await Task.Delay(200);
            return segments;
        }
    }
}
