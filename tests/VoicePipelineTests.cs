/*
 * Runs voice-to-subtitle end to end. Each test connects an account whose balance and idle pause
 * are set on StandIns.Fennovex, plays a WAV as the speakers or microphone, and starts translating
 * into French. Assertions read the console output, the speech-request and balance counters on the
 * server, and the file recording espeak-ng's arguments. Because those counters are shared across
 * tests, tests compare against values captured before acting rather than against absolutes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static GamersTranslate.Tests.TestAudio;

namespace GamersTranslate.Tests
{
    /// <summary>
    /// Voice to subtitle behind the paywall: the account gets its time only from the stand-in's
    /// test-only call, and the speakers stand-in plays the test's WAV file.
    /// </summary>
    public class VoicePipelineTests
    {
        [Fact]
        public async Task PlayedSpeechBecomesLabelledSubtitlesThatAreSpoken()
        {
            // Low voice, one second of silence, high voice, then 1.5 s of silence so that both
            // segments close.
            var wav = Wav(Speech(LowVoice, FirstLine), Silence(1), Speech(HighVoice, SecondLine), Silence(1.5));
            using var app = await StartedAppAsync(wav, "set SpeakerDetectionEnabled true", "set TtsSystem ESpeak");

            // Speaker 1 spoke first, so its line is expected to be in the output by the time
            // speaker 2's line appears.
            await app.Output.WaitForAsync("[SPK:2]Speaker 2: (fr) voice clip of");

            Assert.Contains("[SPK:1]Speaker 1: (fr) voice clip of", app.Output.ToString());
            Assert.Contains("[original] voice clip of", app.Output.ToString());
            // The recorder writes one argument per line, so this checks that espeak-ng got -v en
            // followed by the subtitle text.
            Assert.Contains("-v\nen\n(fr) voice clip of", File.ReadAllText(app.Spoken));
        }

        [Fact]
        public async Task StopEndsTheSessionWhileSpeechGoesOn()
        {
            var wav = Wav(Silence(0.5), Speech(LowVoice, FirstLine + ", " + SecondLine));
            using var app = await StartedAppAsync(wav);
            await Task.Delay(1500);

            await app.RunAsync("stop");
            // Counted right after stop; the 3 s wait must add no speech requests even though the
            // rest of the speech is still playing.
            var requests = StandIns.Fennovex.SpeechRequests;
            await Task.Delay(3000);

            Assert.False(app.App.ProcessingService.IsStarted);
            Assert.Contains("[status] Translation finished", app.Output.ToString());
            Assert.Equal(requests, StandIns.Fennovex.SpeechRequests);
        }

        [Fact]
        public async Task IdleSubtitlesAreClearedAfterTheDelay()
        {
            using var app = await StartedAppAsync(Wav(Silence(5)), "set AutoClearTextsDelayMs 1000");

            // With only silence playing and a 1000 ms clear delay, the clear must appear within
            // 4000 ms.
            await app.Output.WaitForAsync("[cleared]", 4000);
        }

        [Fact]
        public async Task CaptureIsPausedAfterTheAccountsIdlePause()
        {
            using var app = await StartedAppAsync(Wav(Silence(5)), afkIdlePauseSeconds: 2);

            // The 2-second idle pause is expected to appear as 0m in the status line, and capture
            // must be stopped.
            await app.Output.WaitForAsync("[status] Voice capture paused after 0m of inactivity.", 5000);
            Assert.False(app.App.ProcessingService.IsStarted);
        }

        [Fact]
        public async Task RunningOutOfTimeStopsWithTheError()
        {
            // One second of balance is used up by the speech, and the balance must end at exactly
            // 0.
            using var app = await StartedAppAsync(Wav(Speech(LowVoice, FirstLine), Silence(1)), seconds: 1);

            await app.Output.WaitForAsync("[error] Your translation time balance has reached 0.");
            Assert.False(app.App.ProcessingService.IsStarted);
            Assert.Equal(0, StandIns.Fennovex.BalanceOf(app.InstallId));
        }

        [Fact]
        public async Task ResetDropsClipsStillAtTheRelay()
        {
            // Delays the next speech reply; the loop waits until the clip has reached the server,
            // so reset happens while the reply is still pending.
            StandIns.Fennovex.DelayNextSpeech(2000);
            var requests = StandIns.Fennovex.SpeechRequests;
            using var app = await StartedAppAsync(Wav(Speech(LowVoice, "Watch out"), Silence(4)));
            while (StandIns.Fennovex.SpeechRequests == requests)
            {
                await Task.Delay(20);
            }

            await app.RunAsync("reset");
            // The 2500 ms wait is longer than the delay, so a reply that survived reset would have
            // been printed.
            await Task.Delay(2500);

            Assert.DoesNotContain("(fr) voice clip", app.Output.ToString());
        }

        [Fact]
        public async Task ChangingTheAudioSourceWhileRunningRestartsCapture()
        {
            using var app = await StartedAppAsync(Wav(Silence(8)));
            // The speakers play eight seconds of silence, so a subtitle can only come from this
            // microphone file once the source changes.
            Environment.SetEnvironmentVariable("STANDIN_MICROPHONE_WAV", Wav(Speech(HighVoice, FirstLine), Silence(1)));

            await app.RunAsync("set AudioSourceType Microphone");

            await app.Output.WaitForAsync("(fr) voice clip of");
            Assert.True(app.App.ProcessingService.IsStarted);
        }

        [Fact]
        public async Task LevelReadsThePlayingFileForTheSpeakersAndThisProcessOnly()
        {
            using var app = await TestApp.CreateAsync();
            // A 5 s tone with amplitude 0.3, matching the 0.30 level expected for the speakers.
            Environment.SetEnvironmentVariable("STANDIN_SPEAKERS_WAV", Wav(Tone(5)));

            await app.RunAsync("level");
            await app.RunAsync("set AudioSourceType ProcessLoopback");
            await app.RunAsync("set TargetProcessId " + Environment.ProcessId);
            await app.RunAsync("level");
            // This process plays the file, so its level reads 0.30; process id 1 is not this
            // process, so it reads 0.00.
            await app.RunAsync("set TargetProcessId 1");
            await app.RunAsync("level");

            Assert.Contains("Level (RenderLoopback): 0.30", app.Output.ToString());
            Assert.Contains("Level (ProcessLoopback): 0.30", app.Output.ToString());
            Assert.Contains("Level (ProcessLoopback): 0.00", app.Output.ToString());
        }

        [Fact]
        public async Task AResultOvertakenByANewerOneIsDropped()
        {
            // Delays the first clip's reply so that the second clip's result arrives first; the
            // older result must then be dropped, leaving one subtitle line from two requests.
            StandIns.Fennovex.DelayNextSpeech(2500, 0);
            var requests = StandIns.Fennovex.SpeechRequests;
            using var app = await StartedAppAsync(Wav(Speech(LowVoice, "Watch out"), Silence(0.8), Speech(HighVoice, "Go left"), Silence(4)));

            await app.Output.WaitForAsync("(fr) voice clip of");
            await Task.Delay(3000);

            Assert.Equal(requests + 2, StandIns.Fennovex.SpeechRequests);
            Assert.Single(app.Output.ToString().Split('\n'), line => line.StartsWith("(fr) voice clip of"));
        }

        [Fact]
        public async Task AnExpiredTicketIsReplacedOnceWithoutAnError()
        {
            using var app = await StartedAppAsync(Wav(Silence(1.5), Speech(LowVoice, "Watch out"), Silence(2)));
            // The tickets expire during the opening 1.5 s of silence, before the speech is sent,
            // so the first request meets an expired ticket and must renew it without an error.
            await Task.Delay(700);

            StandIns.Fennovex.ExpireTickets();

            await app.Output.WaitForAsync("(fr) voice clip of");
            Assert.DoesNotContain("[error]", app.Output.ToString());
        }

        /// <summary>
        /// Connects an account with time, plays the WAV on the speakers, applies the commands and
        /// starts translating into French; espeak-ng is recorded instead of speaking.
        /// </summary>
        private static async Task<TestApp> StartedAppAsync(string wav, string command = null, string command2 = null, long seconds = 600, int afkIdlePauseSeconds = 300)
        {
            // Balance defaults to 600 seconds.
            var app = await TestApp.CreateAsync();
            await app.ConnectAsync(seconds, afkIdlePauseSeconds);
            // Replaced after connecting and before start, so every espeak-ng run during the test
            // writes its arguments to app.Spoken.
            app.Spoken = StandIns.RecordProgram("espeak-ng");
            foreach (var line in new[] { "set TranslateToLang French", command, command2 }.Where(line => line != null))
            {
                await app.RunAsync(line);
            }
            // Set only after the settings and just before start, which begins capture from this
            // file.
            Environment.SetEnvironmentVariable("STANDIN_SPEAKERS_WAV", wav);
            await app.RunAsync("start");
            Assert.True(app.App.ProcessingService.IsStarted, app.Output.ToString());
            return app;
        }
    }
}
