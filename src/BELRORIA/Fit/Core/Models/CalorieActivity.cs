using System.Collections.Generic;
using System.Linq;

namespace BELRORIA.Fit.Core.Models
{
    /// <summary>
    /// Device computed calorie data suitable for use displaying on an overlay.
    /// </summary>
    public class CalorieActivity
    {
        /// <summary>
        /// Current Calories
        /// </summary>
        public virtual float Calories { get; set; }

        /// <summary>
        /// When the instance was created
        /// </summary>
        public virtual long Timestamp { get; set; }

        /// <summary>
        /// Workout duration.
        /// </summary>
        public virtual long Duration { get; set; }

        /// <summary>
        /// Squats per second
        /// </summary>
        public virtual float Squats { get; set; }

        /// <summary>
        /// Heart rate
        /// </summary>
        public virtual float HeartRate { get; set; }

        /// <summary>
        /// If we can't estimate due to missing data
        /// And we can't use other calc methods to get HR, put a tag.
        /// For exmaple, "calories" to indicate it's the device's estimate, not device's HR.
        /// </summary>
        public virtual string Tag { get; set; }

        /// <summary>
        /// Left Hand Distance travelled.
        /// </summary>
        public virtual float LeftDistanceTravelled { get; set; }

        /// <summary>
        /// Right Hand Distance Travelled
        /// </summary>
        public virtual float RightDistanceTravelled { get; set; }

        /// <summary>
        /// Hmd Distance Travelled
        /// </summary>
        public virtual float HmdDistanceTravelled { get; set; }

        /// <summary>
        /// The current burn rate, directly from QRH or device estimate.
        /// </summary>
        public virtual float BurnRate { get; set; }

        /// <summary>
        /// All members are virtual, so a subclass may compute values instead of storing them. No
        /// range is enforced on either heart rate.
        /// </summary>
        public virtual float EstHeartRate { get; set; }

        /// <summary>
        /// Starts as an empty dictionary, so readers need no null check unless a caller assigns
        /// null.
        /// </summary>
        public virtual Dictionary<long, float> CalcHRDetails { get; set; } = new Dictionary<long, float>();
    }
}
