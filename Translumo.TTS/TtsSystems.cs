namespace Translumo.TTS
{
    public enum TtsSystems
    {
        /// <summary>
        /// Translations are not spoken.
        /// </summary>
        None,
        /// <summary>
        /// Translations are spoken by espeak-ng.
        /// </summary>
        ESpeak
    }
}
