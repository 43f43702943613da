using System.Linq;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Models
{ 
    /// <summary>
    /// Params when a workout is being started that contains metadata about the experience.
    /// </summary>
    public class StartWorkoutInfo
    {
        /// <summary>
        /// The game details.
        /// </summary>
        public TrackedAppInfo AppInfo { get; set; }

        /// <summary>
        /// The identifier provided from the ID of the exercise start surface in BELRORIA.fit.  Otherwise null.
        /// </summary>
        public string Identifier { get; set; }
    }
}
