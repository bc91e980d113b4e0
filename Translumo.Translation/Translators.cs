namespace Translumo.Translation
{
    /// <summary>
    /// Speech-to-text provider tried first.
    /// </summary>
    public enum Translators
    {
        /// <summary>
        /// An OpenAI-compatible transcription endpoint (OpenAI Whisper, or Groq for a gsk_ key).
        /// </summary>
        OpenAi,
        ElevenLabs
    }
}
