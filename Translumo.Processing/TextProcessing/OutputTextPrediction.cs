/*
 * Output record whose float Validity field ML.NET fills from the model column named Score.
 */
using Microsoft.ML.Data;

namespace Translumo.Processing.TextProcessing
{
    public class OutputTextPrediction
    {
        [ColumnName("Score")]
        public float Validity;
    }
}
