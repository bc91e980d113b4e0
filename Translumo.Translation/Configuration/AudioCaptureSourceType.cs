namespace Translumo.Translation.Configuration
{
    public enum AudioCaptureSourceType
    {
        /// <summary>
        /// What the speakers play.
        /// </summary>
        RenderLoopback,
        Microphone,
        /// <summary>
        /// What one program plays.
        /// </summary>
        ProcessLoopback
    }
}
