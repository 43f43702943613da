using System.Linq;

namespace BELRORIA.Fit.Core.Models
{
    /// <summary>
    /// Return from the bus when stats are requested.
    /// </summary>
    public class DayWorkoutStats
    {
        /// <summary>
        /// The timestamp where the 'day' starts.
        /// </summary>
        public virtual long DayStartMSTimestamp { get; set; }

        /// <summary>
        /// Seconds
        /// </summary>
        public virtual int DaySeconds { get; set; }

        /// <summary>
        /// Calories in the window.
        /// </summary>
        public virtual float DayCalories { get; set; }

        /// <summary>
        /// Squats within window
        /// </summary>
        public virtual float DaySquats { get; set; }
    }
}
