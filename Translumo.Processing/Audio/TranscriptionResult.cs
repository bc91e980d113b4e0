/*
 * Carries transcribed text together with a nullable speaker id.
 */
namespace Translumo.Processing.Audio;

public readonly struct TranscriptionResult
{
    public string Text { get; init; }
    public int? ApiSpeakerId { get; init; }
}
