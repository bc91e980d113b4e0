/*
 * Every property setter goes through SetField, which compares the old and new values with the
 * type's default equality and stores and notifies only when they differ, so assigning the same
 * value again raises nothing. Fields start at their type defaults, except the strict voice filter,
 * which starts on. Enums therefore start at value zero, e.g. the audio source at RenderLoopback,
 * strings start null and the process id starts at zero.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Translumo.Infrastructure;

namespace Translumo.Translation.Configuration
{
    /// <summary>
    /// Languages, audio source and speech-to-text settings of voice translation. Every change
    /// raises PropertyChanged with the property's name.
    /// </summary>
    public class TranslationConfiguration : INotifyPropertyChanged
    {
        private Languages _translateFromLang;
        private Languages _translateToLang;
        private bool _voiceTranslationEnabled;
        /// <summary>
        /// The one field with a non-default start: the filter is on until turned off.
        /// </summary>
        private bool _strictVoiceFilter = true;
        private bool _speakerDetectionEnabled;
        /// <summary>
        /// The level command reads this together with the device id and the target process id and
        /// name.
        /// </summary>
        private AudioCaptureSourceType _audioSourceType;
        private string _audioDeviceId;
        private int _targetProcessId;
        private string _targetProcessName;
        private Translators _translator;
        private string _openAiApiKey;
        private string _openAiEndpoint;
        private string _elevenLabsApiKey;
        private string _elevenLabsEndpoint;

        public event PropertyChangedEventHandler PropertyChanged;

        public Languages TranslateFromLang
        {
            get => _translateFromLang;
            set => SetField(ref _translateFromLang, value);
        }

        public Languages TranslateToLang
        {
            get => _translateToLang;
            set => SetField(ref _translateToLang, value);
        }

        public bool VoiceTranslationEnabled
        {
            get => _voiceTranslationEnabled;
            set => SetField(ref _voiceTranslationEnabled, value);
        }

        /// <summary>
        /// On: only audio the local voice detector marks as speech is sent.
        /// </summary>
        public bool StrictVoiceFilter
        {
            get => _strictVoiceFilter;
            set => SetField(ref _strictVoiceFilter, value);
        }

        /// <summary>
        /// On: subtitles carry a speaker label.
        /// </summary>
        public bool SpeakerDetectionEnabled
        {
            get => _speakerDetectionEnabled;
            set => SetField(ref _speakerDetectionEnabled, value);
        }

        public AudioCaptureSourceType AudioSourceType
        {
            get => _audioSourceType;
            set => SetField(ref _audioSourceType, value);
        }

        public string AudioDeviceId
        {
            get => _audioDeviceId;
            set => SetField(ref _audioDeviceId, value);
        }

        public int TargetProcessId
        {
            get => _targetProcessId;
            set => SetField(ref _targetProcessId, value);
        }

        public string TargetProcessName
        {
            get => _targetProcessName;
            set => SetField(ref _targetProcessName, value);
        }

        public Translators Translator
        {
            get => _translator;
            set => SetField(ref _translator, value);
        }

        public string OpenAiApiKey
        {
            get => _openAiApiKey;
            set => SetField(ref _openAiApiKey, value);
        }

        public string OpenAiEndpoint
        {
            get => _openAiEndpoint;
            set => SetField(ref _openAiEndpoint, value);
        }

        public string ElevenLabsApiKey
        {
            get => _elevenLabsApiKey;
            set => SetField(ref _elevenLabsApiKey, value);
        }

        public string ElevenLabsEndpoint
        {
            get => _elevenLabsEndpoint;
            set => SetField(ref _elevenLabsEndpoint, value);
        }

        /// <summary>
        /// CallerMemberName fills propertyName with the calling setter's property name, so each
        /// setter passes only the field and value. For strings the default comparer is ordinal and
        /// case-sensitive, so changing "abc" to "ABC" counts as a change.
        /// </summary>
        private void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            // Raised after the field is stored, so handlers that read the property see the new
            // value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
