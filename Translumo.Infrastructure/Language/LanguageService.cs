/*
 * Maps supported languages to the two-letter codes used by the relay and speech services. Callers
 * ask for a descriptor and read its IsoCode; a language missing from the table gives null, so
 * callers such as the TTS factory supply their own fallback.
 */
using System.Collections.Generic;

namespace Translumo.Infrastructure.Language
{
    public sealed class LanguageDescriptor
    {
        /// <summary>
        /// ISO 639-1 code sent to the relay and the speech services, e.g. "en".
        /// </summary>
        public string IsoCode { get; }

        public LanguageDescriptor(string isoCode)
        {
            IsoCode = isoCode;
        }
    }

    public sealed class LanguageService
    {
        /// <summary>
        /// Forty entries; any Languages value not listed here has no descriptor. Every code is two
        /// letters with no region or script, e.g. Chinese maps to "zh" and Portuguese to "pt".
        /// </summary>
        private static readonly Dictionary<Languages, string> IsoCodes = new Dictionary<Languages, string>
        {
            [Languages.English] = "en", [Languages.Italian] = "it", [Languages.French] = "fr",
            [Languages.German] = "de", [Languages.Spanish] = "es", [Languages.Portuguese] = "pt",
            [Languages.Vietnamese] = "vi", [Languages.Turkish] = "tr", [Languages.Polish] = "pl",
            [Languages.Indonesian] = "id", [Languages.Czech] = "cs", [Languages.Danish] = "da",
            [Languages.Estonian] = "et", [Languages.Finnish] = "fi", [Languages.Hungarian] = "hu",
            [Languages.Lithuanian] = "lt", [Languages.Latvian] = "lv", [Languages.Dutch] = "nl",
            [Languages.Romanian] = "ro", [Languages.Slovak] = "sk", [Languages.Slovenian] = "sl",
            [Languages.Swedish] = "sv", [Languages.Russian] = "ru", [Languages.Belarusian] = "be",
            [Languages.Bulgarian] = "bg", [Languages.Ukrainian] = "uk", [Languages.Greek] = "el",
            [Languages.Arabic] = "ar", [Languages.Persian] = "fa", [Languages.Urdu] = "ur",
            [Languages.Hindi] = "hi", [Languages.Marathi] = "mr", [Languages.Bengali] = "bn",
            [Languages.Punjabi] = "pa", [Languages.Tamil] = "ta", [Languages.Telugu] = "te",
            [Languages.Thai] = "th", [Languages.Korean] = "ko", [Languages.Japanese] = "ja",
            [Languages.Chinese] = "zh"
        };

        /// <summary>
        /// Returns null for a language without a descriptor.
        /// </summary>
        public LanguageDescriptor GetLanguageDescriptor(Languages language)
        {
            // A new descriptor is built on every call, so two calls for the same language give
            // different objects with equal codes.
            return IsoCodes.TryGetValue(language, out var isoCode) ? new LanguageDescriptor(isoCode) : null;
        }
    }
}
