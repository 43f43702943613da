/*
 * Holds cached values for bio data, preferences, levels, apps, workouts and more, each wrapped in
 * a CacheItem. Single entries start null, and the two keyed dictionaries start empty.
 * Newtonsoft.Json skips TodaysWorkouts in both directions, so that entry never appears in this
 * object's JSON form.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;
using BELRORIA.Fit.Core.Watch;

namespace BELRORIA.Fit.Core.Data
{
	public class OfflineCache
	{
		public CacheItem<BioData> UserBioData { get; set; } = null;
		[JsonIgnore]
		public CacheItem<DayWorkoutCache> TodaysWorkouts { get; set; } = null;
		public CacheItem<Workout> InProgressWorkout { get; set; } = null;
		public CacheItem<UserPreferences> UserPreferences { get; set; } = null;
		public CacheItem<List<string>> BlacklistedGameIDs { get; set; } = null;
		public CacheItem<Level[]> Levels { get; set; } = null;
		public CacheItem<CombinedWidgetAppData> WidgetAppData { get; set; } = null;
		public CacheItem<List<WidgetApp>> Apps { get; set; } = null;
		/// <summary>
		/// Both dictionaries are keyed by string and start empty, so entries can be added without a
		/// null check.
		/// </summary>
		public Dictionary<string, CacheItem<GameDocument>> GameDocuments { get; set; }
			= new Dictionary<string, CacheItem<GameDocument>>();
		public Dictionary<string, CacheItem<MLModel>> MLModels { get; set; }
			= new Dictionary<string, CacheItem<MLModel>>();
	}
}
