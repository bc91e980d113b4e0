/*
 * Runs the transcribe command on a WAV file with both speech services pointed at the in-process
 * server, and checks fallback order through the server's SttCalls list. An OpenAI key starting
 * with gsk_ is expected to route only to Groq Whisper models, which switch model on a 429 and
 * never reach ElevenLabs. Other keys use the configured Translator first and fall back to the
 * other service on failure or delay. Silent audio and header-only files are also covered.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static GamersTranslate.Tests.TestAudio;

namespace GamersTranslate.Tests
{
    /// <summary>
    /// Cloud transcription of a clip through the start's transcribe command, against the
    /// speech-to-text endpoints of the in-process stand-in.
    /// </summary>
    public class TranscriptionTests
    {
        /// <summary>
        /// Synthesised once for the class, and every test sends this same file.
        /// </summary>
        private static readonly string SpeechWav = Wav(Speech(LowVoice, FirstLine));

        [Fact]
        public async Task TranscribePrintsTheServicesText()
        {
            using var app = await AppAsync("sk-test");

            await app.RunAsync("transcribe " + SpeechWav);

            Assert.Contains("Transcript: voice clip of", app.Output.ToString());
        }

        [Fact]
        public async Task ElevenLabsFirstFallsBackToOpenAi()
        {
            // The ElevenLabs endpoint points to a path the server does not serve, so the first
            // attempt fails and OpenAI Whisper must answer.
            using var app = await AppAsync("sk-test", "set Translator ElevenLabs", "set ElevenLabsEndpoint " + StandIns.BaseUrl + "/nowhere");
            // SttCalls keeps growing across tests that share the server, so each test records its
            // starting length and skips the earlier entries.
            var calls = StandIns.Fennovex.SttCalls.Length;

            await app.RunAsync("transcribe " + SpeechWav);

            Assert.Contains("Transcript: voice clip of", app.Output.ToString());
            Assert.Equal(new[] { "openai:whisper-1" }, StandIns.Fennovex.SttCalls.Skip(calls));
        }

        [Theory]
        [InlineData("ElevenLabs", "openai:whisper-1")]
        [InlineData("OpenAi", "elevenlabs:scribe_v1")]
        public async Task AServicePastTheTimeoutFallsBackToTheOther(string translator, string fallback)
        {
            using var app = await AppAsync("sk-test", "set Translator " + translator);
            var calls = StandIns.Fennovex.SttCalls.Length;
            // With the next transcriptions delayed, the first service is expected to time out.
            StandIns.Fennovex.DelayNextTranscriptions(7000);

            await app.RunAsync("transcribe " + SpeechWav);

            Assert.Contains("Transcript: voice clip of", app.Output.ToString());
            // Only the last call is checked, because the delayed first attempt may be recorded
            // before the fallback call.
            Assert.Equal(fallback, StandIns.Fennovex.SttCalls.Skip(calls).Last());
        }

        [Fact]
        public async Task AGroqKeyGoesToGroqModelsAndNeverFallsBackToElevenLabs()
        {
            using var app = await AppAsync("gsk_test");
            var calls = StandIns.Fennovex.SttCalls.Length;
            // With three rate-limited replies, every call must go to a whisper-large-v3 model,
            // there must be exactly three calls, and the 429 error must be printed.
            StandIns.Fennovex.RateLimitTranscriptions(3);

            await app.RunAsync("transcribe " + SpeechWav);

            Assert.Contains("[error] Groq STT returned 429", app.Output.ToString());
            Assert.All(StandIns.Fennovex.SttCalls.Skip(calls), call => Assert.StartsWith("openai:whisper-large-v3", call));
            Assert.Equal(3, StandIns.Fennovex.SttCalls.Length - calls);
        }

        [Fact]
        public async Task ARateLimitedGroqModelSwitchesToTheOther()
        {
            using var app = await AppAsync("gsk_test");
            var calls = StandIns.Fennovex.SttCalls.Length;
            StandIns.Fennovex.RateLimitTranscriptions(1);

            await app.RunAsync("transcribe " + SpeechWav);

            Assert.Contains("Transcript: voice clip of", app.Output.ToString());
            var models = StandIns.Fennovex.SttCalls.Skip(calls).ToArray();
            // One 429 followed by success: two distinct model names show that the retry moved to
            // the other model instead of repeating the same one.
            Assert.Equal(2, models.Distinct().Count());
        }

        [Theory]
        [InlineData("OpenAi")]
        [InlineData("ElevenLabs")]
        public async Task WhatIsSaidOverSilenceIsDropped(string translator)
        {
            using var app = await AppAsync("sk-test", "set Translator " + translator);

            // 1.5 seconds of silence at 22050 Hz is 33075 zero samples.
            await app.RunAsync("transcribe " + Wav(Silence(1.5)));

            Assert.Contains("Transcript: ", app.Output.ToString());
            // The transcript line is still printed, but a "Thank you" returned for a silent clip
            // must be dropped.
            Assert.DoesNotContain("Thank you", app.Output.ToString());
        }

        [Fact]
        public async Task AHeaderOnlyWavIsNotSent()
        {
            using var app = await AppAsync("sk-test");
            var calls = StandIns.Fennovex.SttCalls.Length;
            var headerOnly = Path.GetTempFileName();
            // Keeps the first 44 bytes, the size of a canonical WAV header, so the file has no
            // sample data.
            File.WriteAllBytes(headerOnly, File.ReadAllBytes(SpeechWav).Take(44).ToArray());

            await app.RunAsync("transcribe " + headerOnly);

            // An empty transcript line ends the output, and an unchanged call count shows nothing
            // was sent.
            Assert.EndsWith("Transcript: \n", app.Output.ToString());
            Assert.Equal(calls, StandIns.Fennovex.SttCalls.Length);
        }

        /// <summary>
        /// Applies the base settings first and then the test's commands in order, so a command such
        /// as set ElevenLabsEndpoint overrides a base value.
        /// </summary>
        private static async Task<TestApp> AppAsync(string openAiKey, params string[] commands)
        {
            var app = await TestApp.CreateAsync();
            var settings = new[]
            {
                "set OpenAiEndpoint " + StandIns.BaseUrl + "/v1",
                "set OpenAiApiKey " + openAiKey,
                "set ElevenLabsEndpoint " + StandIns.BaseUrl + "/v1",
                "set ElevenLabsApiKey el-test"
            };
            foreach (var command in settings.Concat(commands))
            {
                await app.RunAsync(command);
            }
            return app;
        }
    }
}
