using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Data
{
	/**
	 * Class to store models in the cache
	 */
	public class CachedWorkout
	{
		/// <summary>
		/// The single cached workout. This type holds nothing else.
		/// </summary>
		public Workout Workout { get; set; }
	}
}
