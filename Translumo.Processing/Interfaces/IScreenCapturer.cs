using System;
using System.Drawing;

namespace Translumo.Processing.Interfaces;

/// <summary>
/// A service that captures a picture from the screen.
/// </summary>
public interface IScreenCapturer: IDisposable
{
    /// <summary>
    /// Attempt counter to capture screen
    /// </summary>
    int CaptureAttempts { get; set; }

    /// <summary>
    /// Prepare to capture the screen.
    /// </summary>
    void Initialize();

    /// <summary>
    /// Capture the screen.
    /// </summary>
    /// <returns>Array of bytes RGBA</returns>
    byte[] CaptureScreen();

    /// <summary>
    /// Capture the screen.
    /// </summary>
    /// <param name="captureArea">Capture area</param>
    /// <returns>Array of bytes RGBA</returns>
    byte[] CaptureScreen(RectangleF captureArea);
}
