namespace Translumo.Processing.Interfaces;

/// <summary>
/// Factory for screen capturer.
/// </summary>
public interface ICapturerFactory
{
    /// <summary>
    /// Returns new screen capturer instance. Reliability prioritized if reliabilityPrioritize is true, else speed prioritized.
    /// </summary>
    /// <param name="reliabilityPrioritize"> Reliability prioritize flag. </param>
    IScreenCapturer CreateCapturer(bool reliabilityPrioritize);
}
