namespace Translumo.Processing.Configuration
{
    public class TextProcessingConfiguration
    {
        /// <summary>
        /// Clears the subtitles once no new text came for AutoClearTextsDelayMs.
        /// </summary>
        public bool AutoClearTexts { get; set; } = true;

        public int AutoClearTextsDelayMs { get; set; } = 5000;
    }
}
