/*
 * Drives the data layer through a signed-in rig backed by a fake web service, then inspects the
 * JSON bodies each endpoint received, the offline workouts folder and the cached current workout.
 * Each test builds a workout, adds calorie activity entries and pushes them through update,
 * finalize or the offline upload pass.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;
using static BELRORIA.Tests.FakeWebService;

namespace BELRORIA.Tests
{
    public class WorkoutUploadTests
    {
        [Fact]
        public async Task Calories_and_activity_reach_update_then_only_the_new_delta_reaches_finalize()
        {
            using var rig = await Rig.SignedIn();
            await rig.Data.GetBioData(); // WorkoutService refreshes the profile before every start
            var w = Rig.NewWorkout();
            Assert.True(await rig.Data.TryStartWorkout(w));
            // The first workout started is expected to get w1 as its ID.
            Assert.Equal("w1", w.WorkoutID);

            var first = Rig.Activity(w, 10, 5f);
            w.AddCalorieActivity(new[] { first });
            await rig.Data.TryUpdateWorkout(w);
            var second = Rig.Activity(w, 20, 7f);
            w.AddCalorieActivity(new[] { second });
            await rig.Data.FinalizeWorkout(w);

            var update = Assert.Single(rig.Web.Bodies(UpdatePath));
            // The update carries only the first entry: 5 calories and one activity record.
            Assert.Equal(("w1", 5f), ((string)update["workoutID"], (float)update["calories"]));
            var sent = Assert.Single(update["activity"]);
            Assert.Equal((first.Timestamp, 5f), ((long)sent["timestamp"], (float)sent["calories"]));

            var final = Assert.Single(rig.Web.Bodies(FinalizePath));
            // The finalize total is cumulative (5 + 7 = 12), while its activity list holds only
            // the 7-calorie entry added since the update.
            Assert.Equal(("w1", 12f), ((string)final["workoutID"], (float)final["calories"]));
            sent = Assert.Single(final["activity"]);
            Assert.Equal((second.Timestamp, 7f), ((long)sent["timestamp"], (float)sent["calories"]));
            // A successful finalize leaves no offline file and clears the cached workout.
            Assert.Empty(rig.Paths.OfflineWorkouts());
            Assert.Null(rig.Data.CachedCurrentWorkout);
        }

        [Fact]
        public async Task A_finalize_that_cannot_reach_the_server_is_kept_on_disk_and_uploaded_on_the_next_pass()
        {
            using var rig = await Rig.SignedIn();
            var w = Rig.NewWorkout();
            // Started on the server without TryStartWorkout's unawaited upload pass, which can
            // read the offline file half-written and delete it.
            await rig.Api.BeginWorkout(w);
            var act = Rig.Activity(w, 10, 5f);
            w.AddCalorieActivity(new[] { act });

            // With finalize unreachable, the workout goes to disk as a workout-*.json file and no
            // finalize body is recorded.
            rig.Web.FinalizeUnreachable = true;
            await rig.Data.FinalizeWorkout(w);
            var file = Assert.Single(rig.Paths.OfflineWorkouts());
            Assert.Matches(@"^workout-.+\.json$", Path.GetFileName(file));
            Assert.Empty(rig.Web.Bodies(FinalizePath));

            rig.Web.FinalizeUnreachable = false;
            // The retry pass sends the stored 5 calories and deletes the file once the finalize
            // succeeds.
            await rig.Data.TryUploadOfflineWorkouts();
            var final = Assert.Single(rig.Web.Bodies(FinalizePath));
            Assert.Equal(("w1", 5f), ((string)final["workoutID"], (float)final["calories"]));
            Assert.Equal(act.Timestamp, (long)Assert.Single(final["activity"])["timestamp"]);
            Assert.Empty(rig.Paths.OfflineWorkouts());
        }

        [Fact]
        public async Task A_finalize_reply_with_bio_data_and_no_cached_profile_does_not_send_the_workout_twice()
        {
            using var rig = await Rig.SignedIn();
            var w = Rig.NewWorkout();
            await rig.Api.BeginWorkout(w);
            w.AddCalorieActivity(new[] { Rig.Activity(w, 10, 5f) });

            // GetBioData is never called here, so no profile is cached when finalize runs, yet
            // exactly one finalize body must arrive.
            await rig.Data.FinalizeWorkout(w);

            Assert.Single(rig.Web.Bodies(FinalizePath));
        }
    }
}
