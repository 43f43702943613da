/*
 * Marks a tagged span of a workout by its start Timestamp and Duration. Metadata sums and averages
 * values over SamplesIncluded activity samples, as updated in Workout.AddCalorieActivity.
 */
using System.Net.Security;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.Models
{
	public class WorkoutTag
	{
		public long Timestamp { get; set; }
		public long Duration { get; set; }
		public string Tag { get; set; }
		public WorkoutTagMetadata Metadata { get; set; }

		public int SamplesIncluded { get; set; }
	}
}
