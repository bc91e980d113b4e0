/*
 * Checks that SpeakerDiarizationService numbers voices in order of first appearance and recognises
 * a returning voice.
 */
using Translumo.Processing.Audio;
using Xunit;

namespace GamersTranslate.Tests
{
    public class SpeakerDiarizationTests
    {
        [Fact]
        public void TwoVoicesGetTwoSpeakersAndARepeatedVoiceKeepsItsId()
        {
            var diarization = new SpeakerDiarizationService();

            var first = diarization.AnalyzeAndIdentifySpeaker(TestAudio.At16k(TestAudio.Speech(TestAudio.LowVoice, TestAudio.FirstLine)), 16000);
            var second = diarization.AnalyzeAndIdentifySpeaker(TestAudio.At16k(TestAudio.Speech(TestAudio.HighVoice, TestAudio.SecondLine)), 16000);
            // The low voice says the second line's words here, so getting id 1 back must come from
            // the voice and not from the text.
            var again = diarization.AnalyzeAndIdentifySpeaker(TestAudio.At16k(TestAudio.Speech(TestAudio.LowVoice, TestAudio.SecondLine)), 16000);

            Assert.Equal(new[] { 1, 2, 1 }, new[] { first, second, again });
        }
    }
}
