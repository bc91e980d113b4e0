using System.Diagnostics;

namespace Translumo.TTS.Engines
{
    /// <summary>
    /// Speaks through the espeak-ng program with the voice of one language. Each text starts its
    /// own espeak-ng process, which is not waited for; Dispose stops the one still speaking.
    /// </summary>
    public sealed class ESpeakTtsEngine : ITTSEngine
    {
        private readonly string _voice;
        private Process _speaking;

        public ESpeakTtsEngine(string voice)
        {
            _voice = voice;
        }

        public void SpeechText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var startInfo = new ProcessStartInfo("espeak-ng") { UseShellExecute = false };
            startInfo.ArgumentList.Add("-v");
            startInfo.ArgumentList.Add(_voice);
            startInfo.ArgumentList.Add(text);
            _speaking?.Dispose();
            _speaking = Process.Start(startInfo);
        }

        public void Dispose()
        {
            if (_speaking != null && !_speaking.HasExited)
            {
                _speaking.Kill();
            }
            _speaking?.Dispose();
            _speaking = null;
        }
    }
}
