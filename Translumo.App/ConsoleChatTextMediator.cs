/*
 * Writes every chat text as one line on the given writer: status and error texts get a bracketed
 * tag, a translated pair is shown original first, and clearing only prints a marker line, since
 * lines already written stay on the console.
 */
using System.IO;
using Translumo.Infrastructure;
using Translumo.Processing.Interfaces;

namespace Translumo.App
{
    /// <summary>
    /// The chat window in its plainest form: each text on its own console line, status and error
    /// texts marked as such.
    /// </summary>
    public sealed class ConsoleChatTextMediator : IChatTextMediator
    {
        private readonly TextWriter _output;

        public ConsoleChatTextMediator(TextWriter output)
        {
            _output = output;
        }

        public void SendText(string text, bool successful)
        {
            // A failed result is shown as an error line; a successful one as untagged regular
            // text.
            SendText(text, successful ? TextTypes.Regular : TextTypes.Error);
        }

        public void SendText(string text, TextTypes textType)
        {
            switch (textType)
            {
                case TextTypes.Status:
                    _output.WriteLine("[status] " + text);
                    break;
                case TextTypes.Error:
                    _output.WriteLine("[error] " + text);
                    break;
                // Regular text, and any other value of the enum, is written with no tag.
                default:
                    _output.WriteLine(text);
                    break;
            }
        }

        public void SendText(string original, string translated)
        {
            _output.WriteLine($"[original] {original} => {translated}");
        }

        public void ClearTexts()
        {
            _output.WriteLine("[cleared]");
        }
    }
}
