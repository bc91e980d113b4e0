namespace Translumo.TTS.Engines
{
    /// <summary>
    /// Speaks nothing; used while speech is off.
    /// </summary>
    public sealed class NoneTtsEngine : ITTSEngine
    {
        public void SpeechText(string text)
        {
        }

        public void Dispose()
        {
        }
    }
}
