/*
 * Table test of SpeechResultGuard.ShouldDisplay, which decides whether a translated speech result
 * is shown and gives a reason through its out parameter when it is not.
 */
using Translumo.Processing.Audio;
using Xunit;

namespace GamersTranslate.Tests
{
    public class SpeechResultGuardTests
    {
        /// <summary>
        /// Rows expect rejection for blank text, an untranslated echo across languages, an
        /// assistant-style reply, digits and punctuation only, and Latin text for a Japanese
        /// target; a case-only echo passes when source and target match.
        /// </summary>
        [Theory]
        [InlineData("Go left now", "Va à gauche", true, "en", "fr", true)]
        [InlineData("Go left now", "   ", true, "en", "fr", false)]
        [InlineData("Go left now", "Go left", false, "en", "fr", false)]
        [InlineData("Go left now", "Иди налево", false, "en", "ru", true)]
        [InlineData("A.", "Hum", true, "en", "fr", false)]
        [InlineData("Microphone checks!", "microphone, checks", true, "en", "fr", false)]
        [InlineData("Microphone checks!", "microphone, checks", true, "en", "en", true)]
        [InlineData("Go left now", "Could you please provide the full text?", true, "en", "fr", false)]
        [InlineData("Go left now", "123 !!", true, "en", "fr", false)]
        [InlineData("да ме", "да ме", true, "bg", "el", false)]
        [InlineData("Go left now", "Go rechts jetzt", true, "en", "ja", false)]
        public void ShouldDisplayAppliesItsRules(string original, string translated, bool? translatedFlag, string source, string target, bool expected)
        {
            var shown = SpeechResultGuard.ShouldDisplay(original, translated, translatedFlag, source, target, out var reason);

            Assert.Equal(expected, shown);
            // A reason must be present exactly when the result is hidden, and null when it is
            // shown.
            Assert.Equal(expected, reason == null);
        }
    }
}
