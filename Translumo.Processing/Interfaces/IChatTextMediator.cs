using Translumo.Infrastructure;

namespace Translumo.Processing.Interfaces;

/// <summary>
/// Mediator for displaying recognized and translated text in a chat window.
/// </summary>
public interface IChatTextMediator
{
    /// <summary>
    /// Displays a new text in a chat window.
    /// </summary>
    /// <param name="text">Text for display.</param>
    /// <param name="successful">True - regular new text, False - indicates an error, text has textType - error</param>
    void SendText(string text, bool successful);

    /// <summary>
    /// Displays a new text in a chat window.
    /// </summary>
    /// <param name="text">Text for display.</param>
    /// <param name="textType">New text type.</param>
    void SendText(string text, TextTypes textType);

    /// <summary>
    /// Displays a new text in a chat window.
    /// </summary>
    /// <param name="original">Full recognized text.</param>
    /// <param name="translated">Translated text(if it's translated) or empty string</param>
    void SendText(string original, string translated);

    /// <summary>
    /// Clears all texts from a chat window.
    /// </summary>
    void ClearTexts();
}
