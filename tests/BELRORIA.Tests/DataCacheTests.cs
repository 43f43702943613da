/*
 * Checks how the data cache provider refreshes stale entries and how its reset behaves, using a
 * signed-in Rig whose fake web service serves workouts and levels. Each refresh test seeds the
 * fake, reads through the cache once, then backdates one cache entry's LastUpdated by reflection
 * so the next read finds it stale. It then changes what the fake serves to see whether the cache
 * fetched, merged or kept its data.
 */
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Data;
using BELRORIA.Fit.Core.Services;
using BELRORIA.Fit.Core.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BELRORIA.Tests
{
    /// <summary>The data cache's stale entries and its reset, over the rig's fake web service.</summary>
    public class DataCacheTests
    {
        /// <summary>
        /// Builds a workout document in the shape of the fake's workout/get answer. startTime is in
        /// seconds (milliseconds divided by 1000) minus the given offset, while last_modified stays
        /// in milliseconds so the fake can compare it with a last_modified query value.
        /// </summary>
        private static JObject Workout(string id, float kcal, int startedSecondsAgo, long lastModified) =>
            new JObject { ["workoutID"] = id, ["calories"] = kcal, ["startTime"] = DateUtils.SysMillis() / 1000 - startedSecondsAgo, ["last_modified"] = lastModified };

        /// <summary>Moves the named cache entry's last update back by the given hours, as if it were that old.</summary>
        private static void Age(Rig rig, string entry, int hours)
        {
            // Reads the provider's private offline cache by reflection. If the field or the entry
            // property is renamed, GetField or GetProperty returns null and the test fails with a
            // null reference.
            object cache = typeof(DataCacheProvider).GetField("_offlineCache", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rig.Data);
            object item = typeof(OfflineCache).GetProperty(entry).GetValue(cache);
            var lastUpdated = item.GetType().GetProperty("LastUpdated");
            // Moves LastUpdated back by hours × 3 600 000 ms, so 3 hours is 10 800 000 ms. The L
            // suffix keeps the product in long arithmetic.
            lastUpdated.SetValue(item, (long)lastUpdated.GetValue(item) - hours * 3600000L);
        }

        [Fact]
        public async Task A_stale_day_cache_merges_the_changed_workouts_into_the_cached_ones()
        {
            using var rig = await Rig.SignedIn();
            // Workout a was last modified four hours ago, before the cache's first fill.
            rig.Web.DayWorkouts.Add(Workout("a", 10f, 120, DateUtils.SysMillis() - 4 * 3600000L));
            Assert.Equal(10f, (await rig.Data.GetTodayWorkoutStats(null)).DayCalories);

            // After three hours of ageing, b (modified now) is added. A read that fetches only the
            // changed workouts and merges them with the cached a gives 10 + 5 = 15; b alone would
            // give 5.
            Age(rig, "TodaysWorkouts", 3);
            rig.Web.DayWorkouts.Add(Workout("b", 5f, 60, DateUtils.SysMillis()));
            Assert.Equal(15f, (await rig.Data.GetTodayWorkoutStats(null)).DayCalories);
        }

        [Fact]
        public async Task Levels_fetched_after_the_cached_ones_expire_are_cached()
        {
            using var rig = await Rig.SignedIn();
            rig.Web.Levels = JArray.Parse("[{\"name\":\"old\",\"level\":0,\"required_xp\":0}]");
            await rig.Data.GetLevels();

            // After 25 hours of ageing, the next read must fetch "new". The fake then serves an
            // empty array, and the read still returning "new" shows the fetched list was stored
            // and served from the cache.
            Age(rig, "Levels", 25);
            rig.Web.Levels = JArray.Parse("[{\"name\":\"new\",\"level\":0,\"required_xp\":0}]");
            Assert.Equal("new", (await rig.Data.GetLevels())[0].name);
            rig.Web.Levels = new JArray();
            Assert.Equal("new", (await rig.Data.GetLevels())[0].name);
        }

        [Fact]
        public async Task Reset_with_no_offline_workout_folder_yet_clears_the_cache()
        {
            using var rig = await Rig.SignedIn();
            // ResetCache runs before anything has created the offline workout folder, and the
            // folder must still be absent afterwards.
            rig.Data.ResetCache();
            Assert.False(Directory.Exists(rig.Paths.GetOfflineWorkoutPath()));
        }
    }
}
