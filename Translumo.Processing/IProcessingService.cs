using System.Drawing;

namespace Translumo.Processing;

/// <summary>
/// IProcessingService provides functionality for starting screen recognizing, text translation
/// and their displaying in the application defined windows.
/// </summary>
public interface IProcessingService
{
    /// <summary>
    /// Starts text processing.
    /// </summary>
    void StartProcessing();

    /// <summary>
    /// Performs a single recognition and translation pass over the given capture area.
    /// </summary>
    void ProcessOnce(RectangleF captureArea);

    /// <summary>
    /// Stops text processing.
    /// </summary>
    void StopProcessing();

    /// <summary>
    /// Resets the current translation session.
    /// </summary>
    void ResetSession();

    /// <summary>
    /// Indicates that text processing is started.
    /// </summary>
    bool IsStarted { get; }

    /// <summary>
    /// Event for handling processing state change.
    /// </summary>
    event System.EventHandler ProcessingStateChanged;
}
