/*
 * Groups a list of Workout objects under a day-start millisecond timestamp; the list starts empty
 * rather than null.
 */
using System.Collections.Generic;
using BELRORIA.Fit.Core.Models;
namespace BELRORIA.Fit.Core.Data
{
	public class DayWorkoutCache
	{
		public virtual long DayStartMSTimestamp { get; set; }
		public List<Workout> DayWorkouts { get; set; } = new List<Workout>();

	}   
}
