/**
* CalcMetrics provides a rollup of metrics generated for the submitted
* user's playing history
*/

namespace BELRORIA.Fit.Core.Models
{
    /// <summary>
    /// Plain holder with no validation. All figures start at zero and are set independently, so
    /// nothing keeps them consistent.
    /// </summary>
    public class CalcMetrics
    {
         public float BurnRate { get; set; } // refers to unit energy divided by unit time - i.e cal/minute
        public float EstHeartRate { get; set; } // refers to extrapolated rate of contraction


        /// Par count of calories over the course of a minute
        public float CalMin { get => _CalMin; set => _CalMin = value; }

        public ActivityLevel ActivityLevel { get; set; }

        public CalcMetrics()
        {
        }

        private float _CalMin;
    }
}
