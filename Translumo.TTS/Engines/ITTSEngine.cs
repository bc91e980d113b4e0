using System;

namespace Translumo.TTS.Engines
{
    public interface ITTSEngine : IDisposable
    {
        /// <summary>
        /// Speaks the text without blocking the caller.
        /// </summary>
        void SpeechText(string text);
    }
}
