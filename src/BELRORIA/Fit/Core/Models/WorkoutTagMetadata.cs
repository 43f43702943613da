/*
 * Per-tag totals for calories, squats and three distances, plus running averages for heart rate,
 * burn rate and estimated heart rate. AddCalorieActivity updates each average by weighting the
 * prior value by SamplesIncluded.
 */
namespace BELRORIA.Fit.Core.Models
{
	public class WorkoutTagMetadata
	{
		public float Calories { get; set; }
		public float Squats { get; set; }
		public virtual float AvgHeartRate{ get; set; }
		public virtual float LeftDistanceTravelled{ get; set; }
		public virtual float RightDistanceTravelled{ get; set; }
		public virtual float HmdDistanceTravelled{ get; set; }
		public virtual float AvgBurnRate{ get; set; }
		public virtual float AvgEstHeartRate{ get; set; }
		

	};
}
