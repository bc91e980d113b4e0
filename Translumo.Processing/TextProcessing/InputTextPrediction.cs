/*
 * Data record holding one settable Text string, with no other members or logic.
 */
namespace Translumo.Processing.TextProcessing
{
    public class InputTextPrediction
    {
        public string Text { get; set; }
    }
}
