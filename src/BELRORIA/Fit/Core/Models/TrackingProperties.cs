using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.Models
{
    /// <summary>
    /// Parameters necessary for measuring tracking accuracy.  GameID is null by default, do not use with live calc.
    /// </summary>
    public class TrackingProperties
    {
        public float BelroriaCoeff { get; set; }

        /// <summary>
        /// A plain stored value. Unlike BioData.BioAdjust, it is never computed on read.
        /// </summary>
        public float BioAdjust { get; set; }

        public string GameID { get; set; }

        public string GameName { get; set; }

        public bool GameTrackingDisabled { get; set; }
    }
}
