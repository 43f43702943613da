/*
 * Follows a workout through the stub server. A login play leaves an account in the host's data
 * folder, and a song play makes the plug-in post start, update and finalize requests, which the
 * server records. Later plays read the day's totals, the level and pushed data back. Helpers read
 * the server's recorded posts and workouts and the host's offline cache and offline folder, and
 * Until polls with a 90 s limit. Background tasks run beside Play to push messages or take the
 * server offline at the right moment. The last test drives the download classes directly against
 * the server, without a host.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Services;
using BELRORIA.Fit.Core.Watch;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BELRORIA.Tests
{
    /// <summary>
    /// Workouts and the account's data, played by HostRun against the server stand-in: a song's
    /// workout through start, the 30 s update and the finalize, the day's totals and level, server
    /// pushes, and a workout kept offline while the server is down.
    /// </summary>
    [Collection("Port 11010")]
    public class WorkoutCycleTests
    {
        private const string Song = "menu\nwait 2\nsong Believer Hard\nswing 40\nmenu\nwait 2\nquit\n";
        /// <summary>
        /// One widget app, app1 at version 3, with resource r7; the server lists it with the
        /// address /widgets/app1/3/r7 checked below.
        /// </summary>
        private const string App = "[{\"widgetAppID\":\"app1\",\"appVersion\":\"3\",\"resources\":[{\"widgetAppResourceID\":\"r7\",\"featureType\":\"Widget\"}]}]";

        /// <summary>
        /// The server's record lists every post with its route; this keeps those of one route.
        /// </summary>
        private static JObject[] Posts(StubServer server, string route) =>
            JObject.Parse(server.Get("/stub/workouts"))["posts"].Cast<JObject>().Where(p => (string)p["route"] == route).ToArray();

        private static JObject Workout(StubServer server, string id) =>
            JObject.Parse(server.Get("/stub/workouts"))["workouts"].Cast<JObject>().Single(w => (string)w["workoutID"] == id);

        private static string[] Tags(JObject post) => post["body"]["activity"].Select(a => (string)a["tag"]).Distinct().ToArray();

        private static JObject Cache(HostRun host) =>
            JObject.Parse(File.ReadAllText(Path.Combine(host.ServiceData, "db", "BELRORIAOfflineCache.json")));

        private static string[] OfflineFiles(HostRun host) => Directory.GetFiles(Path.Combine(host.ServiceData, "offline"));

        /// <summary>
        /// Fails the test with the given description when the condition does not hold within 90 s.
        /// </summary>
        private static void Until(Func<bool> condition, string what) => Assert.True(StandIns.WaitFor(condition, TimeSpan.FromSeconds(90)), what);

        /// <summary>
        /// Once the plug-in's socket takes a message, and after the first "show", pushes a new
        /// profile (level 3, 600 XP) and the user's data of widget app1 for a while.
        /// </summary>
        private static void PushProfileAndWidgetData(StubServer server)
        {
            // Retries the notification push until the reply's pushedTo count starts with a digit
            // from 1 to 9, meaning at least one socket received it.
            Until(() => Regex.IsMatch(server.Post("/stub/push/NotificationUserMessage",
                "{\"uid\":\"stub-user-1\",\"notificationData\":{\"title\":\"Hello\",\"body\":\"Pushed\",\"duration\":5}}"), "pushedTo\":[1-9]"), "the plug-in's socket never connected");
            // The 12 s pause keeps the pushes after the first "show", about 4 s into the menu. The
            // eight 1 s rounds end well before the second "show", 35 s later.
            Thread.Sleep(12000);
            for (int i = 0; i < 8; i++)
            {
                // last_modified is the current time in Unix milliseconds, set fresh for every
                // round.
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                server.Post("/stub/push/UserProfileChanged", "{\"uid\":\"stub-user-1\",\"newProfile\":{\"metric_units\":true,\"last_modified\":" + now +
                    ",\"birthdate\":[1990,1,1],\"age\":36,\"sex\":1,\"name\":\"Test User\",\"rank\":3,\"totalXP\":600,\"levelingProgress\":{\"currentLevel\":3," +
                    "\"currentXP\":600,\"currentLevelRequiredXP\":553,\"nextLevel\":4,\"nextLevelRequiredXP\":937},\"metric\":{\"height\":177,\"weight\":86},\"isValid\":true}}");
                server.Post("/stub/push/UserWidgetAppDataChangeMessage", "{\"uid\":\"stub-user-1\",\"widgetAppId\":\"app1\",\"newWidgetAppData\":{\"score\":5}}");
                Thread.Sleep(1000);
            }
        }

        [Fact]
        public void A_song_is_started_updated_after_30_s_finalized_on_quitting_then_counted_in_the_totals_and_pushes_apply()
        {
            using (var server = new StubServer())
            using (var host = new HostRun())
            {
                // The app is registered for the account before login so the login fetch can find
                // it.
                server.Post("/stub/apps?email=test@belroria.example", App);
                host.Play(LoginTests.LogInAndQuit, server.Url);
                // Preferences and widget apps are fetched at login; the app's resource is on the server.
                var cache = Cache(host);
                Assert.NotNull(cache["userPreferences"]["item"]["watchConfig"]["widgets"]);
                // The cached resource address is built from the server URL, app, version and
                // resource id.
                Assert.Equal(server.Url + "/widgets/app1/3/r7", (string)cache["apps"]["item"][0]["resources"][0]["url"]);

                host.Play(Song, server.Url);
                var start = Assert.Single(Posts(server, "start"));
                var updates = Posts(server, "update");
                var final = Assert.Single(Posts(server, "finalize"));
                Assert.NotEmpty(updates);
                // The first update is recorded 28 to 40 s after the start, around the 30 s update.
                Assert.InRange((long)updates[0]["receivedAt"] - (long)start["receivedAt"], 28000, 40000);
                string id = (string)final["body"]["workoutID"];
                // The update and the finalize carry the same workout id.
                Assert.Equal(id, (string)updates[0]["body"]["workoutID"]);
                Assert.Contains("Believer - Hard", Tags(updates[0]));
                Assert.Contains("Believer - Hard", Tags(final));
                var workout = Workout(server, id);
                Assert.False((bool)workout["isWorkoutActive"]);
                double kcal = (double)workout["calories"];
                // Finalizing marks the workout inactive, and it must have at least 1 kcal.
                Assert.True(kcal >= 1, workout.ToString());

                // The next start shows the day's totals and the XP the workout earned, then the pushes.
                var pushes = Task.Run(() => PushProfileAndWidgetData(server));
                host.Play("menu\nwait 4\nshow\nwait 35\nshow\nquit\n", server.Url);
                pushes.Wait();
                // Captures the daily kcal from a DAILY ACTIVITY line and the level text from the
                // next line; each "show" must produce one match.
                var shows = Regex.Matches(host.Output, @"DAILY ACTIVITY \| (\d+) \|.*\n.*BELRORIA \| (LEVEL \d+ \| \d+/\d+ XP)");
                Assert.True(shows.Count == 2, host.Output);
                Assert.InRange(int.Parse(shows[0].Groups[1].Value), kcal - 1, kcal + 1);
                // The earned XP is the workout's rounded calories, so 12.4 kcal would show "LEVEL
                // 1 | 12/225 XP".
                Assert.Equal($"LEVEL 1 | {(int)Math.Round(kcal)}/225 XP", shows[0].Groups[2].Value);
                // The second show uses the pushed profile: level 3, 600 XP, with 937 needed for
                // the next level.
                Assert.Equal("LEVEL 3 | 600/937 XP", shows[1].Groups[2].Value);
                Assert.Contains("DataCacheProvider updating current bio data from websocket", host.ServiceLog);
                // The pushed widget data is written to the offline cache.
                Assert.Equal(5, (int)Cache(host)["widgetAppData"]["item"]["app1"]["score"]);
            }
        }

        [Fact]
        public void A_workout_ended_while_the_server_is_down_is_kept_offline_and_uploaded_when_it_is_back()
        {
            using (var server = new StubServer())
            using (var host = new HostRun())
            {
                host.Play(LoginTests.LogInAndQuit, server.Url);
                // Takes the server offline once it has recorded the start, so the song's later
                // requests fail.
                var offline = Task.Run(() =>
                {
                    Until(() => Posts(server, "start").Length > 0, "no workout was started");
                    server.Post("/stub/offline");
                });
                host.Play(Song, server.Url);
                offline.Wait();
                // The start reached the server before it went offline, so it holds one workout
                // whose id the offline file must match.
                string id = (string)JObject.Parse(server.Get("/stub/workouts"))["workouts"].Single()["workoutID"];
                var file = Assert.Single(OfflineFiles(host));
                var kept = JObject.Parse(File.ReadAllText(file));
                Assert.Equal(id, (string)kept["workoutID"]);
                Assert.True((double)kept["calories"] >= 1, kept.ToString());
                // Nothing reached the finalize route while offline.
                Assert.Empty(Posts(server, "finalize"));

                server.Post("/stub/online");
                // Back online, a start that stays on the menu for 5 s must upload the kept workout
                // and empty the offline folder.
                host.Play("menu\nwait 5\nquit\n", server.Url);
                var final = Assert.Single(Posts(server, "finalize"));
                Assert.Equal(id, (string)final["body"]["workoutID"]);
                Assert.Contains("Believer - Hard", Tags(final));
                Assert.False((bool)Workout(server, id)["isWorkoutActive"]);
                Assert.Empty(OfflineFiles(host));
            }
        }

        [Fact]
        public async Task A_widget_app_resource_listed_by_the_server_is_downloaded_then_revalidated()
        {
            using (var server = new StubServer())
            using (var paths = new TempPaths())
            using (var http = new HttpClient())
            {
                server.Post("/stub/apps?email=test@belroria.example", App);
                // Signs in through the server's password route; the returned idToken authorizes
                // the apps request.
                string token = (string)JObject.Parse(server.Post("/v1/accounts:signInWithPassword?key=k",
                    "{\"email\":\"test@belroria.example\",\"password\":\"password123\",\"returnSecureToken\":true}"))["idToken"];
                var request = new HttpRequestMessage(HttpMethod.Get, server.Url + "/api/v3/user/me/apps");
                request.Headers.Add("Authorization", "Bearer " + token);
                var json = new NewtonsoftSerializer();
                // Exactly one app is listed, parsed with the same serializer the downloader is
                // given.
                var app = Assert.Single(json.DeserializeObject<WidgetApp[]>(await (await http.SendAsync(request)).Content.ReadAsStringAsync()));
                var downloader = new CachedFileDownloader(NullLogger<CachedFileDownloader>.Instance,
                    new HttpWebRequestor(NullLogger<HttpWebRequestor>.Instance, http, new TestApiConfig()), paths, json);

                // The first download saves the resource's text to a file and returns that file's
                // path.
                string file = await downloader.TryDownloadAppResource(new PlatformFlatWidgetApp(app), WidgetAppFeatureType.Widget);
                Assert.Equal("widget resource app1/3/r7", File.ReadAllText(file));
                // Past its age the file is asked for again with its ETag; the 304 keeps it.
                Assert.Equal(file, await downloader.DownloadFileGet("app1.3.r7", app.Resources[0].Url, 0));
                Assert.Equal("widget resource app1/3/r7", File.ReadAllText(file));
                // A failed download with nothing cached throws the API exception itself.
                await Assert.ThrowsAsync<BELRORIA.Fit.Core.Exceptions.BelroriaApiException>(() => downloader.DownloadFileGet("absent", server.Url + "/absent"));
            }
        }
    }
}
