/*
 * Holds the speech language and the speech system. Each setter stores the value and raises
 * PropertyChanged with the property's name on every assignment, even when the value is unchanged;
 * TranslationConfiguration, by contrast, skips equal values.
 */
using System.ComponentModel;
using Translumo.Infrastructure;

namespace Translumo.TTS
{
    /// <summary>
    /// Speech settings; a change raises PropertyChanged so the running engine is swapped.
    /// </summary>
    public class TtsConfiguration : INotifyPropertyChanged
    {
        private Languages _ttsLanguage;
        private TtsSystems _ttsSystem;

        public event PropertyChangedEventHandler PropertyChanged;

        public Languages TtsLanguage
        {
            get => _ttsLanguage;
            set
            {
                // Setting the current value again, for example with the console's set command,
                // still raises the event.
                _ttsLanguage = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TtsLanguage)));
            }
        }

        public TtsSystems TtsSystem
        {
            get => _ttsSystem;
            set
            {
                _ttsSystem = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TtsSystem)));
            }
        }
    }
}
