/*
 * Provides in-memory fakes for the core services' interfaces and joins them in Rig, which builds
 * the API service, user manager and data cache provider and signs one user in. FakeWebService
 * answers by matching request URIs against a fixed root. It rejects secure paths that lack a
 * Bearer header with 401 and records workout POST bodies so tests can read them by path. TempPaths
 * gives each instance its own temp root and deletes it on Dispose, which Rig's Dispose calls. The
 * remaining fakes return fixed values or ignore subscriptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Models.WebSocketMessages;
using BELRORIA.Fit.Core.Services;
using BELRORIA.Fit.Core.Utils;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;

namespace BELRORIA.Tests
{
    /// <summary>
    /// Answers like the BELRORIA web service and the token endpoint, and keeps every answered
    /// workout POST body by path.
    /// </summary>
    public sealed class FakeWebService : IWebRequestor
    {
        /// <summary>
        /// No connection is ever made to these URLs: Get and Post only compare request URIs against
        /// them.
        /// </summary>
        public const string Root = "http://127.0.0.1:9/belroria", TokenUrl = "http://127.0.0.1:9/token";
        public const string StartPath = "/api/v2/secure/workout/start", UpdatePath = "/api/v2/secure/workout/update", FinalizePath = "/api/v2/secure/workout/finalize";
        public const string Bio = "{\"metric_units\":true,\"last_modified\":1,\"birthdate\":[1990,1,1],\"age\":35,\"sex\":1,\"name\":\"Player\",\"metric\":{\"height\":180,\"weight\":80}}";

        /// <summary>
        /// volatile makes a value set by a test on one thread visible to posts running on another.
        /// While it is set, finalize posts throw a network exception.
        /// </summary>
        public volatile bool FinalizeUnreachable;
        /// <summary>Served by levels/all, and by workout/get filtered by its last_modified.</summary>
        public JArray Levels = new JArray();
        public readonly List<JObject> DayWorkouts = new List<JObject>();
        /// <summary>
        /// A concurrent queue, so posts arriving on other threads can be enqueued while a test
        /// enumerates Bodies.
        /// </summary>
        private readonly ConcurrentQueue<(string Path, JObject Body)> _posts = new ConcurrentQueue<(string, JObject)>();
        /// <summary>
        /// Incremented atomically, so successive token replies carry id1, id2 and so on.
        /// </summary>
        private int _tokens;

        public List<JObject> Bodies(string path) => _posts.Where(p => p.Path == path).Select(p => p.Body).ToList();

        public Task<WebRequestorResponse> Get(string uri, Dictionary<string, string> headers, bool preferDirectStream = false)
        {
            // Levels is checked before Authorize, so it is served without an Authorization header.
            if (uri == Root + "/api/v2/open/levels/all") return Reply(Levels);
            Authorize(headers);
            if (uri == Root + "/api/v2/secure/user/biometrics/retrieve") return Reply(JObject.Parse(Bio));
            // Matches workout/get only when it has a query string. The lazy .*? reaches either
            // last_modified=digits, which is captured, or the end of the string, so a query
            // without that parameter still matches. With last_modified=100, only day workouts
            // whose last_modified is above 100 are returned; without it, all of them are.
            var since = System.Text.RegularExpressions.Regex.Match(uri, "^" + Root + @"/api/v2/secure/workout/get\?.*?(?:last_modified=(\d+)|$)");
            if (since.Success)
                return Reply(new JObject { ["documents"] = new JArray(DayWorkouts.Where(w => !since.Groups[1].Success || (long)w["last_modified"] > long.Parse(since.Groups[1].Value))) });
            // Any other GET, including an unknown secure path, fails with 404.
            throw new WebRequestorException(404);
        }

        public Task<WebRequestorResponse> Post(string uri, Dictionary<string, string> headers, string mediaType, int contentLength, Stream input, bool preferDirectStream = false)
        {
            // The body is read before any branch, so token requests consume it too.
            string body = new StreamReader(input).ReadToEnd();
            if (uri.StartsWith(TokenUrl + "?key="))
                return Reply(new JObject { ["id_token"] = "id" + System.Threading.Interlocked.Increment(ref _tokens), ["refresh_token"] = "rt", ["expires_in"] = 3600, ["user_id"] = "uid1" });
            Authorize(headers);
            // Removing the root leaves paths like /api/v2/secure/workout/start, which match the
            // path constants and are the keys Bodies filters on.
            string path = uri.Substring(Root.Length);
            // Throws before the body is queued, so Bodies(FinalizePath) holds only finalizes that
            // got through.
            if (path == FinalizePath && FinalizeUnreachable) throw new WebRequestorNetworkException("host unreachable");
            var w = JObject.Parse(body);
            // The body is queued before the path check, so a POST to an unknown path is recorded
            // even though it then gets a 404.
            _posts.Enqueue((path, w));
            // Echoes the workout's id, or w1 if the body has none, along with its startTime, and
            // sets last_modified to the current time in ms.
            var reply = new JObject { ["workoutID"] = (string)w["workoutID"] ?? "w1", ["startTime"] = w["startTime"], ["last_modified"] = DateUtils.SysMillis() };
            if (path == StartPath || path == UpdatePath) return Reply(reply);
            if (path != FinalizePath) throw new WebRequestorException(404);
            // Only finalize replies add the endTime and the fixed biometrics.
            reply["endTime"] = w["endTime"];
            reply["bioData"] = JObject.Parse(Bio);
            return Reply(reply);
        }

        private static void Authorize(Dictionary<string, string> headers)
        {
            // Checks only that the header exists and starts with Bearer; the token itself is not
            // validated.
            if (!headers.TryGetValue("Authorization", out var a) || !a.StartsWith("Bearer ")) throw new WebRequestorException(401);
        }

        private static Task<WebRequestorResponse> Reply(JToken json) =>
            Task.FromResult(new WebRequestorResponse(200, new Dictionary<string, string>(), new MemoryStream(Encoding.UTF8.GetBytes(json.ToString()))));
    }

    public sealed class MemorySettings : ISettingsProvider
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        /// <summary>
        /// Subscriptions are discarded, so this event never fires.
        /// </summary>
        public event EventHandler<string> SettingChanged { add { } remove { } }
        public bool ReadOnly { get; set; }
        /// <summary>
        /// A missing key, or a stored value of a different type, both return the default.
        /// </summary>
        public T GetSetting<T>(string key, T defaultValue = default) => _values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        public void SaveSetting<T>(string key, T value) => _values[key] = value;
        public void DeleteSetting(string key) => _values.Remove(key);
        public bool SettingExists(string key) => _values.ContainsKey(key);
    }

    public sealed class TempPaths : IPathProvider, IDisposable
    {
        /// <summary>
        /// A unique root per instance, so parallel tests never share cache or offline folders.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "belroria-tests-" + Guid.NewGuid().ToString("N"));
        public string GetCachePath() => Path.Combine(Root, "cache");
        public string GetOfflineWorkoutPath() => Path.Combine(Root, "offline");
        public string GetBrowserCachePath() => Path.Combine(Root, "browser");
        public string GetDatabasePath() => Path.Combine(Root, "db");
        public string GetRootDataPath() => Root;
        public string GetSettingsPath() => Path.Combine(Root, "settings");
        public string GetLogsPath() => Path.Combine(Root, "logs");
        public string GetPluginsPath() => Path.Combine(Root, "plugins");
        public string GetOutputDataPath() => Path.Combine(Root, "output");
        public string GetTempPath() => Path.Combine(Root, "temp");
        /// <summary>
        /// Returns an empty array when the folder does not exist yet, so tests can count offline
        /// workouts before any have been saved.
        /// </summary>
        public string[] OfflineWorkouts() => Directory.Exists(GetOfflineWorkoutPath()) ? Directory.GetFiles(GetOfflineWorkoutPath()) : new string[0];
        public void Dispose() { try { Directory.Delete(Root, true); } catch { } }
    }

    public sealed class AlwaysOnline : IConnectionChecker
    {
        public Task<bool> CheckInternetUp(bool force = false) => Task.FromResult(true);
        public bool LastInternetCheck => true;
    }

    public sealed class TestApiConfig : IBelroriaApiConfig
    {
        /// <summary>
        /// Only the token URL, the root URL and the key are set; the other URLs are null.
        /// </summary>
        public string GoogleLoginUrl => null;
        public string GoogleAuthProviderLoginUrl => null;
        public string GoogleTokenUrl => FakeWebService.TokenUrl;
        public string GoogleCustomTokenUrl => null;
        public string RootUrl => FakeWebService.Root;
        public string ApiKey => "test-key";
        public string WebSocketsRootUrl => null;
        public string WidgetRootUrl => null;
    }

    public sealed class TestVersion : IPlatformVersionProvider
    {
        public string AppIdentifier => "tests";
        public string AppVersion => "1.0";
        public string SdkVersion => "1.0";
        public string Platform => "test";
    }

    public sealed class SilentSocket<T> : IWebSocketMessageReceiver<T>
    {
        public event EventHandler<T> MessageReceived { add { } remove { } }
    }

    /// <summary>
    /// The API service, the account list and the data cache joined as the host's DI joins them,
    /// over the fakes above, with one user signed in.
    /// </summary>
    public sealed class Rig : IDisposable
    {
        public readonly FakeWebService Web = new FakeWebService();
        public readonly TempPaths Paths = new TempPaths();
        public readonly BelroriaApiService Api;
        public readonly DataCacheProvider Data;

        private Rig()
        {
            // One serializer instance is shared by the API service and the cache.
            var json = new NewtonsoftSerializer();
            // The user manager stores its account data in MemorySettings, so nothing reaches disk.
            var users = new UserManager(NullLogger<UserManager>.Instance, new MemorySettings());
            Api = new BelroriaApiService(new TestApiConfig(), NullLogger<BelroriaApiService>.Instance, Web, new PsuedoPluginManager(), users, new TestVersion(), json);
            // Every socket receiver is silent, so the cache gets no push messages and changes only
            // through its own fetches. AlwaysOnline always reports the connection as up.
            Data = new DataCacheProvider(NullLogger<DataCacheProvider>.Instance, Api, Paths, json,
                new SilentSocket<UserProfileChanged>(), new SilentSocket<UserWorkoutChanged>(),
                new SilentSocket<UserSettingsChanged>(), new SilentSocket<GlobalWidgetAppDataChangeMessage>(),
                new SilentSocket<UserWidgetAppDataChangeMessage>(), new SilentSocket<AppListChange>(), new AlwaysOnline());
        }

        public static async Task<Rig> SignedIn()
        {
            var rig = new Rig();
            // Signs in with an id token that expires one hour (3 600 000 ms) from now, using
            // tokens distinct from the id1, id2 and so on that the fake issues.
            await rig.Api.LoginWithUserAuth(new UserAuth { LocalId = "uid1", RefreshToken = "rt0", IdToken = "id0", IdTokenExpiresAt = DateUtils.SysMillis() + 3600000 }, false);
            return rig;
        }

        /// <summary>A workout as WorkoutService builds one: StartTime in seconds, a minute ago.</summary>
        public static Workout NewWorkout() => new Workout { GameID = "beatsaber", Identifier = "Beat Saber", StartTime = DateUtils.SysMillis() / 1000 - 60, Last_modified = DateUtils.SysMillis() };

        /// <summary>Ten seconds of activity starting offsetS seconds after the start; timestamps in ms.</summary>
        public static CalorieActivity Activity(Workout w, int offsetS, float kcal) => new CalorieActivity { Calories = kcal, Timestamp = (w.StartTime + offsetS) * 1000, Duration = 10000 };

        /// <summary>
        /// Disposing deletes only the temp folder; the fakes hold nothing else that needs
        /// releasing.
        /// </summary>
        public void Dispose() => Paths.Dispose();
    }
}
