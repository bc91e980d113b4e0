/*
 * Picks a speech engine from the configuration: espeak-ng for ESpeak, and a silent engine for any
 * other system value.
 */
using Translumo.Infrastructure.Language;
using Translumo.TTS.Engines;

namespace Translumo.TTS
{
    public class TtsFactory
    {
        private readonly LanguageService _languageService;

        public TtsFactory(LanguageService languageService)
        {
            _languageService = languageService;
        }

        /// <summary>
        /// Creates the engine of the configured system, speaking in the configured TTS language.
        /// </summary>
        public ITTSEngine CreateTtsEngine(TtsConfiguration ttsConfiguration)
        {
            if (ttsConfiguration.TtsSystem == TtsSystems.ESpeak)
            {
                // A TTS language with no descriptor falls back to "en", so such a language is
                // spoken with the English voice.
                var isoCode = _languageService.GetLanguageDescriptor(ttsConfiguration.TtsLanguage)?.IsoCode ?? "en";
                return new ESpeakTtsEngine(isoCode);
            }

            return new NoneTtsEngine();
        }
    }
}
