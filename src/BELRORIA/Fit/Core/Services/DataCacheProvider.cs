/*
 * Keeps a local copy of the signed-in user's remote data in one OfflineCache object, saved as a
 * single JSON file under the database path. The getters share one pattern: return the cached item
 * while it is fresh, otherwise check connectivity and call the API, store the result and save, and
 * on failure fall back to the stale copy or a stub. Handlers subscribed in the constructor write
 * WebSocket pushes straight into the same cached object. Workouts take a separate path:
 * TryStartWorkout and TryUpdateWorkout hold the in-progress workout in the cache, FinalizeWorkout
 * submits it or writes it to its own file, and TryUploadOfflineWorkouts later replays those files
 * and deletes each one according to the API's answer.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Data;
using BELRORIA.Fit.Core.Exceptions;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Models.WebSocketMessages;
using BELRORIA.Fit.Core.Utils;
using BELRORIA.Fit.Core.Watch;

namespace BELRORIA.Fit.Core.Services
{
    /// <summary>
    /// All cached state lives in _offlineCache. LoadCache, ClearCache and DeleteAllCache replace
    /// that object wholesale, so a CacheItem reference held across one of those calls points at the
    /// old object.
    /// </summary>
    public class DataCacheProvider : IDataProvider
    {
        /// <summary>
        /// Lifetimes are in seconds, while CacheItem.LastUpdated is compared in milliseconds, so
        /// each check multiplies by 1000. For example, 60 * 5 = 300 s keeps bio data fresh for
        /// 300,000 ms after its last update.
        /// </summary>
        private const int CACHE_BIODATA_SECONDS = (60 * 5);
        private const int CACHE_PREFS_SECONDS = (60 * 5);
        /// <summary>
        /// 60 * 60 * 24 = 86,400 s, which is one day. The later day-long lifetimes use the same
        /// product.
        /// </summary>
        private const int CACHE_GAME_DOC_SECONDS = (60 * 60 * 24);
        /// <summary>
        /// 60 * 60 * 2 = 7,200 s. After two hours GetTodayWorkoutCache asks the API for changes to
        /// the day's workouts.
        /// </summary>
        private const int CACHE_TODAY_STATS_SECONDS = (60 * 60 * 2);
        private const int CACHE_LEVELS_SECONDS = (60 * 60 * 24);
        private const int CACHE_BLACKLIST_SECONDS = (60 * 60 * 24);
        private const int CACHE_ML_MODEL_SECONDS = (60 * 60 * 24);
        private const int CACHE_WIDGET_APPDATA_SECONDS = (60 * 60 * 24);
        /// <summary>
        /// A second, idle limit for widget app data. The cached copy is served only if the previous
        /// GetWidgetAppData call was less than 1,800 s (30 minutes) ago, even when the copy is
        /// still inside its day-long lifetime.
        /// </summary>
        private const int IDLE_EXPIRE_CACHE_WIDGET_APPDATA_SECONDS = (60 * 30);

        private const int CACHE_APPS_SECONDS = (60 * 60 * 24);

        /// <summary>
        /// Fallback blacklist. It seeds the cache when a loaded file has none and is returned when
        /// neither the API nor the cache gives a list.
        /// </summary>
        static List<string> DefaultBlacklistedGameIDs = new List<string>() { "openvr.tool.steamvr_environments", "quest.com.belroria.fitquest", "quest.com.android.settings", "quest.com.emulamer.beaton", "quest.com.oculus.os.clearactivity", "quest.com.oculus.vrshell", "rift.oculus-dash", "rift.oculusdash", "quest.com.oculus.montereysetup" };

        private ILogger _logger;
        private IBelroriaApiService _api;
        /// <summary>
        /// Full path of the JSON file that holds the whole cache. It is built once in the
        /// constructor from the database path.
        /// </summary>
        private string _offlineCacheFile { get; set; }
        /// <summary>
        /// A one-slot semaphore. It lets only one TryUploadOfflineWorkouts pass work on the offline
        /// workout folder at a time.
        /// </summary>
        private Semaphore _uploadOfflineLock = new Semaphore(1, 1);
        /// <summary>
        /// The in-memory cache. Its members are CacheItem wrappers whose LastUpdated values the
        /// getters read as millisecond timestamps, plus dictionaries of such wrappers keyed by
        /// lower-cased strings.
        /// </summary>
        private OfflineCache _offlineCache;
        private IPathProvider _pathProvider;
        /// <summary>
        /// Throttles disk writes from widget app-data pushes. Starting at DateTime.MinValue means
        /// the first push after startup or ClearCache is saved at once.
        /// </summary>
        private DateTime _lastAppDataSave = DateTime.MinValue;
        private IJsonSerializer _json;
        private IWebSocketMessageReceiver<UserProfileChanged> _socketProfileChange;
        private IWebSocketMessageReceiver<UserWorkoutChanged> _socketWorkoutChange;
        private IWebSocketMessageReceiver<UserSettingsChanged> _socketSettingsChange;
        private IWebSocketMessageReceiver<GlobalWidgetAppDataChangeMessage> _globalAppDataReceiver;
        private IWebSocketMessageReceiver<UserWidgetAppDataChangeMessage> _userAppDataReceiver;
        private IWebSocketMessageReceiver<AppListChange> _appListChangeReceiver;
        private IConnectionChecker _connectionChecker;
        /// <summary>
        /// Millisecond timestamp of the last GetWidgetAppData call. It starts at 0, so the first
        /// call in a process sees an idle gap far above 30 minutes and goes to the API even when
        /// the cached data is fresh.
        /// </summary>
        private long _lastGetWidgetAppDataCall;

        /// <summary>
        /// Replaces the cache with an empty one and writes it to disk. Unlike ClearCache it takes
        /// no lock and leaves _lastAppDataSave unchanged.
        /// </summary>
        public void DeleteAllCache()
        {
            _offlineCache = new OfflineCache();
            SaveCache();
        }

        /// <summary>
        /// Stores the dependencies, builds the cache file path, subscribes the six WebSocket
        /// handlers, and then loads the cache from disk.
        /// </summary>
        public DataCacheProvider(ILogger<DataCacheProvider> logger, IBelroriaApiService api, IPathProvider pathProvider, IJsonSerializer json, IWebSocketMessageReceiver<UserProfileChanged> socketProfileChange, IWebSocketMessageReceiver<UserWorkoutChanged> socketWorkoutChange, IWebSocketMessageReceiver<UserSettingsChanged> socketSettingsChange, IWebSocketMessageReceiver<GlobalWidgetAppDataChangeMessage> globalAppDataReceiver, IWebSocketMessageReceiver<UserWidgetAppDataChangeMessage> userAppDataReceiver, IWebSocketMessageReceiver<AppListChange> appListChangeReceiver, IConnectionChecker connectionChecker)
        {
            _json = json;
            _logger = logger;
            _api = api;
            _pathProvider = pathProvider;
            // The file name is fixed, so every instance that gets the same database path reads and
            // writes the same file.
            _offlineCacheFile = Path.Combine(_pathProvider.GetDatabasePath(), $"BELRORIAOfflineCache.json");
            _socketProfileChange = socketProfileChange;
            _socketWorkoutChange = socketWorkoutChange;
            _socketSettingsChange = socketSettingsChange;
            _socketProfileChange.MessageReceived += _socketProfileChange_MessageReceived;
            _socketWorkoutChange.MessageReceived += _socketWorkoutChange_MessageReceived;
            _socketSettingsChange.MessageReceived += _socketSettingsChange_MessageReceived;

            _globalAppDataReceiver = globalAppDataReceiver;
            _userAppDataReceiver = userAppDataReceiver;
            _globalAppDataReceiver.MessageReceived += _globalAppDataReceiver_MessageReceived;
            _userAppDataReceiver.MessageReceived += _userAppDataReceiver_MessageReceived;

            _appListChangeReceiver = appListChangeReceiver;
            _appListChangeReceiver.MessageReceived += _appListChangeReceiver_MessageReceived;

            _connectionChecker = connectionChecker;

            // LoadCache assigns _offlineCache on every path, whether the file is missing, the
            // content is null or unreadable, or the load succeeds. The handlers and getters rely
            // on that field being set.
            LoadCache();

        }

        /// <summary>
        /// Any app-list change drops the cached app list and saves at once. The next GetUserApps
        /// call then finds Apps null and fetches from the API.
        /// </summary>
        private void _appListChangeReceiver_MessageReceived(object sender, AppListChange e)
        {
            lock (_offlineCache)
            {
                _offlineCache.Apps = null;
                SaveCache();
            }
        }

        /// <summary>
        /// Merges one widget app's changed data for the signed-in user into the cached combined
        /// data. It ignores messages addressed to another uid and saves at most once every 30
        /// seconds.
        /// </summary>
        private void _userAppDataReceiver_MessageReceived(object sender, UserWidgetAppDataChangeMessage e)
        {
            // This is an exact, case-sensitive comparison with the logged-in uid, while the
            // profile, workout and settings handlers compare without regard to case.
            if (e.Uid != _api.UserAuth?.LocalId)
            {
                _logger.LogWarning("Got an app data message for a different user than is logged in!");
                return;
            }
            // The warning does not stop processing; the null payload still goes on to the store or
            // merge below.
            if (e.NewWidgetAppData == null)
            {
                _logger.LogWarning("Got an empty app data message for the user");
            }
            lock (_offlineCache)
            {
                // With nothing cached yet, the payload itself is stored as the cached item. The
                // branch below instead wraps the payload under e.WidgetAppId before merging it.
                if (_offlineCache.WidgetAppData == null)
                {
                    _offlineCache.WidgetAppData = new CacheItem<CombinedWidgetAppData>(e.NewWidgetAppData);

                }
                else
                {
                    // Builds a one-entry CombinedWidgetAppData keyed by the widget app ID and
                    // merges it into the existing cached object. SetItem then stores that same
                    // object back into the cache item.
                    CombinedWidgetAppData newList = _offlineCache.WidgetAppData.Item;
                    CombinedWidgetAppData toMerge = new CombinedWidgetAppData();
                    toMerge.Add(e.WidgetAppId, e.NewWidgetAppData.ToDictOrVal());

                    newList.MergeIn(toMerge);
                    _offlineCache.WidgetAppData.SetItem(newList);
                }
                // Disk writes are throttled to one per 30 seconds; skipped updates stay in memory
                // until any later save. For example, pushes at 0 s, 10 s and 40 s after startup
                // save at 0 s (MinValue start) and at 40 s, but not at 10 s.
                if ((DateTime.Now - _lastAppDataSave).TotalSeconds > 30)
                {
                    SaveCache();
                    _lastAppDataSave = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Same merge and throttled save as the user handler, but with no uid check, because global
        /// app data is not tied to one user.
        /// </summary>
        private void _globalAppDataReceiver_MessageReceived(object sender, GlobalWidgetAppDataChangeMessage e)
        {
            if (e.NewWidgetAppData == null)
            {
                _logger.LogWarning("Got an empty app data message for global");
            }
            lock (_offlineCache)
            {
                if (_offlineCache.WidgetAppData == null)
                {
                    _offlineCache.WidgetAppData = new CacheItem<CombinedWidgetAppData>(e.NewWidgetAppData);

                }
                else
                {
                    CombinedWidgetAppData newList = _offlineCache.WidgetAppData.Item;
                    CombinedWidgetAppData toMerge = new CombinedWidgetAppData();
                    toMerge.Add(e.WidgetAppId, e.NewWidgetAppData.ToDictOrVal());

                    newList.MergeIn(toMerge);
                    _offlineCache.WidgetAppData.SetItem(newList);
                }
                if ((DateTime.Now - _lastAppDataSave).TotalSeconds > 30)
                {
                    SaveCache();
                    _lastAppDataSave = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Applies pushed user settings to the cache when the uid matches and the push is newer
        /// than the cached item. It takes no lock and does not save, so the change reaches disk
        /// only with a later SaveCache.
        /// </summary>
        private void _socketSettingsChange_MessageReceived(object sender, UserSettingsChanged e)
        {
            // string.Compare with ignoreCase true returns non-zero on any mismatch. That includes
            // nobody being logged in, where LoggedInUserId is null and the incoming uid is not.
            if (string.Compare(LoggedInUserId, e.Uid, true) != 0)
            {
                _logger.LogWarning("UID of incoming websocket user settings doesn't match current user!");
                return;
            }

            if (e.NewSettings != null)
            {
                if (_offlineCache.UserPreferences == null)
                {
                    _offlineCache.UserPreferences = new CacheItem<UserPreferences>(e.NewSettings);
                    _logger.LogInformation("DataCacheProvider setting current user prefs from websocket");
                }
                else
                {
                    // Only a push whose Timestamp is later than the cache item's LastUpdated
                    // replaces it; older or equal pushes are dropped without a log entry.
                    if (e.Timestamp > _offlineCache.UserPreferences.LastUpdated)
                    {
                        _offlineCache.UserPreferences.SetItem(e.NewSettings);
                        _logger.LogInformation("DataCacheProvider updating current user prefs from websocket");
                    }
                }
            }
        }

        /// <summary>
        /// Reacts to a pushed workout change for the signed-in user. Workouts still in progress are
        /// skipped; the rest are removed from or upserted into today's cached workout list.
        /// </summary>
        private async void _socketWorkoutChange_MessageReceived(object sender, UserWorkoutChanged e)
        {
            if (string.Compare(LoggedInUserId, e.Uid, true) != 0)
            {
                _logger.LogWarning("UID of incoming websocket workout doesn't match current user!");
                return;
            }
            if (e.ChangedWorkout?.IsWorkoutActive ?? false)
            {
                _logger.LogInformation("Got a websocket update of a workout that's in progress.  skipping it.");
                return;
            }
            // The work runs on a thread-pool task that the handler does not wait for, so the
            // handler returns before the cache is changed.
            Task.Run(async () => {
                var workout = await GetTodayWorkoutCache(false);
                // StartTime is in seconds and DayStartMSTimestamp is in milliseconds, so the start
                // time is multiplied by 1000. For example, StartTime 3,600 becomes 3,600,000 ms.
                // Workouts that started before the cached day are ignored.
                if (workout.DayStartMSTimestamp <= e.ChangedWorkout.StartTime * 1000)
                {
                    switch (e.ChangeType)
                    {
                        case WorkoutChangeType.Deleted:
                            {
                                // Deletion matches on WorkoutID only. The list is changed in
                                // memory without a save.
                                var wo = workout.DayWorkouts.FirstOrDefault(x => x.WorkoutID == e.ChangedWorkout.WorkoutID);
                                if (wo != null)
                                    workout.DayWorkouts.Remove(wo);
                                break;
                            }
                        case WorkoutChangeType.Updated:
                        case WorkoutChangeType.Created:
                            {
                                // Created and updated workouts are stored as a copy without
                                // activity data. UpdateCacheWithWorkout then replaces any entry
                                // with the same ID or start time.
                                var wo = e.ChangedWorkout.CloneWithoutActivity();
                                UpdateCacheWithWorkout(wo);
                                break;
                            }
                    }
                }
            });
        }

        /// <summary>
        /// Applies a pushed profile (bio data) when the uid matches and the push is newer than the
        /// cached item. As with settings, there is no lock and no save.
        /// </summary>
        private void _socketProfileChange_MessageReceived(object sender, UserProfileChanged e)
        {
            if (string.Compare(LoggedInUserId, e.Uid, true) != 0)
            {
                _logger.LogWarning("UID of incoming websocket user profile doesn't match current user!");
                return;
            }

            if (e.NewProfile != null)
            {
                if (_offlineCache.UserBioData == null)
                {
                    _offlineCache.UserBioData = new CacheItem<BioData>(e.NewProfile);
                    _logger.LogInformation("DataCacheProvider setting current bio data from websocket");
                }
                else
                {
                    if (e.Timestamp > _offlineCache.UserBioData.LastUpdated)
                    {
                        _offlineCache.UserBioData.SetItem(e.NewProfile);
                        _logger.LogInformation("DataCacheProvider updating current bio data from websocket");
                    }
                }

            }
        }

        /// <summary>
        /// Null when there is no API service or no user auth object.
        /// </summary>
        public string LoggedInUserId => _api?.UserAuth?.LocalId;


        /// <summary>
        /// Reads the cache file into _offlineCache and repairs any members the getters dereference
        /// without null checks. It locks on this, the same monitor SaveCache and ClearCache use, so
        /// a load and a save never overlap.
        /// </summary>
        public void LoadCache()
        {
            lock (this)
            {
                if (!File.Exists(_offlineCacheFile))
                {
                    _offlineCache = new OfflineCache();
                    return;
                }
                try
                {
                    _offlineCache = _json.DeserializeObject<OfflineCache>(File.ReadAllText(_offlineCacheFile));
                    if (_offlineCache == null)
                    {
                        _offlineCache = new OfflineCache();
                    }
                    else
                    {
                        // GetGameDocById and GetMLModel index these dictionaries directly, so a
                        // file without them gets empty ones.
                        _offlineCache.GameDocuments = _offlineCache.GameDocuments ?? new Dictionary<string, CacheItem<GameDocument>>();
                        _offlineCache.MLModels = _offlineCache.MLModels ?? new Dictionary<string, CacheItem<MLModel>>();
                        // A missing blacklist is seeded with the defaults and LastUpdated 0, which
                        // makes it stale at once. The first GetBlacklistedGameIDs call therefore
                        // still tries the API.
                        _offlineCache.BlacklistedGameIDs = _offlineCache.BlacklistedGameIDs ?? new CacheItem<List<string>>(DefaultBlacklistedGameIDs) { LastUpdated = 0 };

                        // A today's-workouts entry with no item or no workout list is dropped, so
                        // GetTodayWorkoutCache rebuilds it from the API instead of reading through
                        // a null.
                        if (_offlineCache.TodaysWorkouts != null)
                        {
                            if (_offlineCache.TodaysWorkouts.Item == null || _offlineCache.TodaysWorkouts.Item.DayWorkouts == null)
                            {
                                _offlineCache.TodaysWorkouts = null;
                            }
                        }
                        // A cached app list with a null item is dropped, so GetUserApps treats it
                        // as absent.
                        if (_offlineCache.Apps != null && _offlineCache.Apps.Item == null)
                        {
                            _offlineCache.Apps = null;
                        }
                    }
                    return;
                }
                catch (Exception ex)
                {
                    // Any read or parse failure is logged and replaced by an empty cache. The bad
                    // file stays on disk until the next SaveCache overwrites it.
                    _logger.LogError(ex, $"Exception trying to load offline cache data");
                    _offlineCache = new OfflineCache();
                    return;
                }
            }
        }

        /// <summary>
        /// Serializes the whole cache over the file, creating the directory first if needed.
        /// Failures are logged and swallowed, so callers cannot tell whether the write happened.
        /// </summary>
        public void SaveCache()
        {
            lock (this)
            {
                try
                {
                    string cacheDir = Path.GetDirectoryName(_offlineCacheFile);
                    if (!Directory.Exists(cacheDir))
                    {
                        Directory.CreateDirectory(cacheDir);
                    }
                    File.WriteAllText(_offlineCacheFile, _json.SerializeObject(_offlineCache));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Exception trying to save offline cahce data");
                    return;
                }
            }
        }

        /// <summary>
        /// Empties the cache and writes it. Resetting _lastAppDataSave makes the next widget
        /// app-data push save at once. The nested SaveCache call locks this again on the same
        /// thread, which the re-entrant monitor allows.
        /// </summary>
        public void ClearCache()
        {
            lock (this)
            {
                _offlineCache = new OfflineCache();
                _lastAppDataSave = DateTime.MinValue;
                SaveCache();
            }
        }

        public bool IsLoggedIn => _api.IsLoggedIn;

        /// <summary>
        /// Null when no workout is in progress.
        /// </summary>
        public Workout CachedCurrentWorkout => _offlineCache?.InProgressWorkout?.Item;

        /// <summary>
        /// Writes to disk only when there was an in-progress workout to clear.
        /// </summary>
        public void ClearCurrentWorkout()
        {
            if (_offlineCache?.InProgressWorkout?.Item != null)
            {
                _offlineCache.InProgressWorkout = null;
                SaveCache();
            }
        }

        /// <summary>
        /// Writes one workout as JSON into the offline workout folder, named after its start time.
        /// The "u" format yyyy-MM-dd HH:mm:ssZ becomes yyyy-MM-dd-HH-mm-ssZ, so two workouts that
        /// start in the same second share a file and the later write wins. Errors are logged only.
        /// </summary>
        private void tryWriteWorkoutFile(Workout workout)
        {
            try
            {
                var workoutJson = _json.SerializeObject(workout);
                DateTimeOffset time = DateTimeOffset.FromUnixTimeSeconds(workout.StartTime);
                var fileName = time.ToString("u").Replace(" ", "-").Replace(":", "-");
                var fullPath = Path.Combine(_pathProvider.GetOfflineWorkoutPath(), $"workout-{fileName}.json");
                if (!Directory.Exists(_pathProvider.GetOfflineWorkoutPath()))
                {
                    Directory.CreateDirectory(_pathProvider.GetOfflineWorkoutPath());
                }
                File.WriteAllText(fullPath, workoutJson);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Exception writing workout file: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Records the end of a workout. It patches a missing end time and updates today's cached
        /// list. It then submits the workout if it has at least one calorie, writes it to an
        /// offline file unless the server took it or rejected it as bad data, clears the
        /// in-progress workout, and retries the offline uploads unless the network is down.
        /// </summary>
        public async Task FinalizeWorkout(Workout workout)
        {
            // End time is kept in seconds, so the current millisecond clock is divided by 1000.
            if (workout.EndTime == 0)
            {
                _logger.LogError("Workout got to finalize with a zero end time. Setting it to the current time");
                workout.EndTime = DateUtils.SysMillis() / 1000;
            }      
            // tryUploadOffline turns false only when the network is down. saveForOffline turns
            // false when the API accepts the workout or rejects it with a non-auth 4xx.
            // networkOffline records a connectivity failure from either the checker or the API.
            bool tryUploadOffline = true;
            bool saveForOffline = true;
            bool networkOffline = false;
            //after we finalize it, we can update the cache since the offline upload refreshes from the API
            if (_offlineCache.TodaysWorkouts != null)
            {
                // Only an already-loaded today's list is updated here. With none cached,
                // GetTodayWorkoutCache fetches the day later.
                _logger.LogInformation("Update todays workouts!");
                UpdateCacheWithWorkout(workout);
            }
            // Workouts under one calorie are not submitted, but saveForOffline stays true, so the
            // file is still written. TryUploadOfflineWorkouts later deletes such files without
            // uploading them.
            if (workout.Calories < 1)
            {
                _logger.LogWarning("Workout being finalized is less than one calorie.  It will be disposed and not submitted to the API");
            }
            else
            {
                // Only reached when the workout has at least one calorie. An API call is attempted
                // only if the connection check passes.
                if (await _connectionChecker.CheckInternetUp())
                {
                    try
                    {
                        // The API's reply may carry updated bio data, which replaces or creates
                        // the cached bio data below.
                        var result = await _api.FinalizeWorkout(workout);
                        // The server has the workout now, so nothing below may save it again.
                        saveForOffline = false;
                        if (result?.BioData != null)
                        {
                            if (_offlineCache.UserBioData == null)
                                _offlineCache.UserBioData = new CacheItem<BioData>(result.BioData);
                            else
                                _offlineCache.UserBioData.SetItem(result.BioData); //update the biodata that was updated when finalizing
                        }
                    }
                    catch (BelroriaApiNetworkException yax)
                    {
                        // Network failure: the workout is kept as a file, and the immediate upload
                        // retry below is skipped because it would fail the same way.
                        _logger.LogError(yax, $"Network exception trying to finalize workout");
                        networkOffline = true;
                    }
                    catch (BelroriaApiException yax)
                    {
                        // A 4xx other than 401 or 403 is taken to mean bad workout data, so no
                        // offline file is written. For example, 422 drops the workout, 401 keeps
                        // it for a later retry, and 500 keeps it and retries at once through
                        // TryUploadOfflineWorkouts.
                        if (yax.HasCode && yax.Code.HasValue && yax.Code >= 400 && yax.Code < 500 && yax.Code != 401 && yax.Code != 403)
                        {
                            //for any kind of 400-500 abortion (excluding authentication, which gets dealt with elsewhere and can legit be retried
                            //then assume our finalization data is bad in some way and we shouldn't post it offline
                            _logger.LogError(yax, $"API exception trying to finalize workout that was >= status code 400 and < 500, workout will not be saved offline.");
                            saveForOffline = false;
                        }
                        else
                        {
                            _logger.LogError(yax, $"API exception trying to finalize workout");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Unknown errors leave saveForOffline true, so the workout is written to a
                        // file and an upload is tried.
                        _logger.LogError(ex, $"Unknonwn exception trying to finalize workout");
                    }
                }
                else
                {
                    networkOffline = true;
                }

                // Set both when the checker reports no connection and when the API call threw a
                // network exception.
                if (networkOffline)
                {
                    _logger.LogWarning("Internet isn't available finalizing workout");
                    tryUploadOffline = false;
                }
            }
            // The file is written before the in-progress workout is cleared, so the workout is not
            // lost if the process stops in between.
            if (saveForOffline)
            {
                tryWriteWorkoutFile(workout);
            }
            _logger.LogInformation($"Clearing in-progress workout!");
            // The in-progress workout is cleared on every outcome of the submit attempt and then
            // persisted.
            _offlineCache.InProgressWorkout = null;
            SaveCache();

            // Awaited here, so the call returns only after the upload pass, including the file
            // just written, has finished.
            if (tryUploadOffline)
            {
                await TryUploadOfflineWorkouts(true);
            }
        }

        /// <summary>
        /// Returns the level table, refreshed from the API at most once a day unless forceRefresh
        /// is set. On any failure it falls back to the stale cached table and then to Level.Stub.
        /// For example, with LastUpdated T the cached table is served until T + 86,400,000 ms.
        /// </summary>
        public async Task<Level[]> GetLevels(bool forceRefresh = false)
        {
            if (!forceRefresh && _offlineCache.Levels != null && DateUtils.SysMillis() < _offlineCache.Levels.LastUpdated + (CACHE_LEVELS_SECONDS * 1000))
            {
                return _offlineCache.Levels.Item;
            }
            Level[] newLevels = null;
            if (await _connectionChecker.CheckInternetUp())
            {
                try
                {
                    newLevels = await _api.GetLevels();

                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Could not retrieve Levels from API");
                    newLevels = null;
                }
            }
            else
            {
                _logger.LogWarning($"GetLevels: Internet is down, skipping attempt");
                newLevels = null;
            }

            // A fresh table is stored and saved whether or not it differs from the cached one.
            if (newLevels != null)
            {
                if (_offlineCache.Levels == null)
                {
                    _offlineCache.Levels = new CacheItem<Level[]>(newLevels);
                    SaveCache();
                    return newLevels;
                }
                else
                {
                    _offlineCache.Levels.SetItem(newLevels);
                    SaveCache();
                    return newLevels;
                }
            }

            // Reached only when the API gave nothing. The cache may be older than a day here.
            if (_offlineCache.Levels != null)
            {
                _logger.LogWarning($"Using old cached Levels because the API request failed.");
                return _offlineCache.Levels.Item;
            }
            else
            {
                _logger.LogWarning($"No cached Levels and the API request failed, using fake, stubbed Levels.");
                return Level.Stub;
            }
        }

        /// <summary>
        /// Returns the user preferences, refreshed from the API once they are older than five
        /// minutes. When nobody is logged in, prefs stays null and the stale cache or
        /// UserPreferences.Stub is returned.
        /// </summary>
        public async Task<UserPreferences> GetUserPreferences(bool forceRefresh = false)
        {
            if (!forceRefresh && _offlineCache.UserPreferences != null && DateUtils.SysMillis() < _offlineCache.UserPreferences.LastUpdated + (CACHE_PREFS_SECONDS * 1000))
            {
                return _offlineCache.UserPreferences.Item;
            }
            UserPreferences prefs = null;
            bool networkFail = false;
            if (await _connectionChecker.CheckInternetUp())
            {
                try
                {
                    if (_api.IsLoggedIn)
                    {
                        prefs = await _api.GetUserPreferences();
                    }
                }
                catch (BelroriaApiNetworkException yae)
                {
                    // Only network exceptions set networkFail. Other errors leave prefs null, and
                    // the stale-cache fallback further down still returns the cached copy.
                    _logger.LogWarning(yae, $"Could not retrieve user preferences from API.");
                    networkFail = true;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Could not retrieve UserPreferences from API");
                    prefs = null;
                }
            }
            else
            {
                networkFail = true;
            }

            if (networkFail)
            {
                _logger.LogWarning($"Internet offline, could not retrieve user preferences from API, using offline cache version even though it may be outdated.");
                // On a network failure the cached item is routed through the store step below as
                // if it had been fetched, so SetItem is called on it with its own value.
                if (_offlineCache.UserPreferences != null)
                {
                    prefs = _offlineCache.UserPreferences.Item;
                }
            }

            if (prefs != null)
            {
                bool cacheChanged = false;
                if (_offlineCache.UserPreferences != null)
                {
                    // Disk is written only when the fetched Last_modified is newer than the cached
                    // one, or when nothing was cached before. Otherwise only the in-memory item is
                    // replaced.
                    cacheChanged = (_offlineCache.UserPreferences.Item.Last_modified < prefs.Last_modified);
                    _offlineCache.UserPreferences.SetItem(prefs);
                }
                else
                {
                    _offlineCache.UserPreferences = new CacheItem<UserPreferences>(prefs);
                    cacheChanged = true;
                }

                if (cacheChanged)
                {
                    SaveCache();
                }

                return prefs;
            }

            if (_offlineCache.UserPreferences != null)
            {
                _logger.LogWarning($"Using old cached user preferences because the API request failed.");
                return _offlineCache.UserPreferences.Item;
            }
            else
            {
                _logger.LogWarning($"No cached user preferences and the API request failed, using fake, stubbed prefs.");
                return UserPreferences.Stub;
            }
        }

        /// <summary>
        /// Returns the user's bio data, refreshed from the API once it is older than five minutes.
        /// It adds a completeness check before storing, and falls back to the stale cache and then
        /// BioData.Stub.
        /// </summary>
        public async Task<BioData> GetBioData(bool forceRefresh = false)
        {
            if (!forceRefresh && _offlineCache.UserBioData != null && DateUtils.SysMillis() < _offlineCache.UserBioData.LastUpdated + (1000 * CACHE_BIODATA_SECONDS))
            {
                return _offlineCache.UserBioData.Item;
            }

            BioData bio = null;
            bool networkOffline = false;

            if (await _connectionChecker.CheckInternetUp())
            {
                try
                {
                    if (_api.IsLoggedIn)
                    {
                        bio = await _api.GetBioData();
                    }
                }
                catch (BelroriaApiNetworkException yax)
                {
                    // Network errors mark the call offline so the cached copy is used; other
                    // errors leave bio null and also end up at the stale-cache fallback.
                    networkOffline = true;
                    _logger.LogWarning(yax, $"Could not retrieve BioData from API, using offline cache version even though it may be outdated.");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Could not retrieve BioData from API");
                    bio = null;
                }
            }
            else
            {
                networkOffline = true;
            }

            if (networkOffline)
            {
                _logger.LogWarning("Internet is unavailable, using cached if available");
                if (_offlineCache.UserBioData != null)
                {
                    bio = _offlineCache.UserBioData.Item;
                }
            }

            // Fetched or cached bio data must have Age, Birthdate and Sex, plus height and weight
            // in the unit system chosen by Metric_units. For example, Metric_units true with a
            // null Metric.weight is rejected. A rejected value is not stored, but if a cached item
            // exists the fallback below still returns it.
            if (bio != null)
            {
                //be sure the data isn't missing any required values
                if (!bio.Age.HasValue || bio.Birthdate == null || !bio.Sex.HasValue ||
                    (bio.Metric_units && (bio.Metric == null || !bio.Metric.height.HasValue || !bio.Metric.weight.HasValue))
                    || (!bio.Metric_units && (bio.Customary == null || !bio.Customary.height.HasValue || !bio.Customary.weight.HasValue))
                    )
                {
                    _logger.LogError("Bio data is invalid, it's missing requried values.");
                    bio = null;
                }
            }

            if (bio != null)
            {
                bool cacheChanged = false;
                if (_offlineCache.UserBioData != null)
                {
                    // Saved only when the new Last_modified is later than the cached one or the
                    // item is new.
                    cacheChanged = (_offlineCache.UserBioData.Item.Last_modified < bio.Last_modified);
                    _offlineCache.UserBioData.SetItem(bio);
                }
                else
                {
                    _offlineCache.UserBioData = new CacheItem<BioData>(bio);
                    cacheChanged = true;
                }
                if (cacheChanged)
                {
                    SaveCache();
                }
                return bio;
            }

            if (_offlineCache.UserBioData != null)
            {
                _logger.LogWarning($"Using old cached biodata because the API request failed.");
                return _offlineCache.UserBioData.Item;
            }
            else
            {
                _logger.LogWarning($"No cached biodata and the API request failed, using fake, stubbed biodata.");
                return BioData.Stub;
            }

        }

        /// <summary>
        /// Returns a game's document, cached per lower-cased ID for one day, with stale-cache and
        /// GameDocument.Stub fallbacks. The original gameId, not the lower-cased key, is what the
        /// API receives.
        /// </summary>
        public async Task<GameDocument> GetGameDocById(string gameId)
        {
            string key = gameId?.ToLower();
            CacheItem<GameDocument> cached = null;
            lock (_offlineCache)
            {
                if (_offlineCache.GameDocuments.ContainsKey(key))
                {
                    cached = _offlineCache.GameDocuments[key];
                    // Freshness is measured against the UTC millisecond clock, while the getters
                    // above use DateUtils.SysMillis.
                    if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < cached.LastUpdated + (1000 * CACHE_GAME_DOC_SECONDS))
                    {
                        _logger.LogInformation($"Returning game doc from cache");
                        return cached.Item;
                    }
                }
            }

            GameDocument gameDoc = null;

            if (await _connectionChecker.CheckInternetUp())
            {
                try
                {
                    gameDoc = await _api.GetGameDocumentByID(gameId);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Exception getting game doc from API.");
                }
            }
            else
            {
                _logger.LogWarning("Internet is not available to get game doc");
            }

            if (gameDoc != null)
            {
                bool cacheChanged = false;
                if (cached != null)
                {
                    // Matches decides whether the fetched document differs from the cached one;
                    // only a difference or a new entry triggers a save.
                    cacheChanged = (!cached.Item.Matches(gameDoc));
                    cached.SetItem(gameDoc);
                }
                else
                {
                    // The new entry is added outside the lock that guarded the lookup.
                    _offlineCache.GameDocuments.Add(key, new CacheItem<GameDocument>(gameDoc));
                    cacheChanged = true;
                }
                if (cacheChanged)
                {
                    SaveCache();
                }

                return gameDoc;
            }
            else
            {
                if (cached != null)
                {
                    _logger.LogWarning($"Using old cache for game doc of id {gameId}");
                    return cached.Item;
                }
                else
                {
                    _logger.LogError($"No cache for game id {gameId} and API request failed. Returning default document.");
                    // Reached when there is neither an API result nor any cached entry, stale or
                    // not.
                    return GameDocument.Stub;
                }
            }

        }

        /// <summary>
        /// Totals today's calories, seconds and squats without the given workout. When that workout
        /// has an ID its start time picks the day; otherwise the current day is used.
        /// </summary>
        public async Task<DayWorkoutStats> GetTodayWorkoutStats(Workout currentWorkoutToExclude)
        {
            var workoutCache = await GetTodayWorkoutCache(false, string.IsNullOrEmpty(currentWorkoutToExclude?.WorkoutID) ? null : currentWorkoutToExclude?.StartTime);
            var stats = CalcTodayStat(workoutCache, currentWorkoutToExclude);
            return stats;
        }

        /// <summary>
        /// Upserts a workout into the cached day list and marks the day fresh, without saving.
        /// Matching is by equal non-empty ID, or by equal start time when both sides have an ID or
        /// both lack one. For example, cached {ID "a", start 100} and incoming {ID "", start 100}
        /// do not match, so both remain. Incoming {ID "b", start 100} does match and replaces it.
        /// </summary>
        private void UpdateCacheWithWorkout(Workout workout)
        {
            lock (_offlineCache)
            {
                if (_offlineCache.TodaysWorkouts != null)
                {
                    if (_offlineCache.TodaysWorkouts.Item == null)
                    {
                        _offlineCache.TodaysWorkouts = null;
                    }
                }

                if (_offlineCache.TodaysWorkouts != null)
                {
                    //remove the old instance of the wokrout if it exists, either by matching after the server knowns the ID, or by timestamp of start time if it doesn't exist
                    _offlineCache.TodaysWorkouts.Item.DayWorkouts.Where(x => (!string.IsNullOrEmpty(workout.WorkoutID) && x.WorkoutID == workout.WorkoutID) || ((string.IsNullOrEmpty(workout.WorkoutID) == string.IsNullOrEmpty(x.WorkoutID)) && workout.StartTime == x.StartTime)).ToList().ForEach(x =>
                    {
                        // The matches are copied with ToList first because the list cannot be
                        // changed while Where is enumerating it.
                        _offlineCache.TodaysWorkouts.Item.DayWorkouts.Remove(x);
                    });
                    _offlineCache.TodaysWorkouts.Item.DayWorkouts.Add(workout);
                    // Stamping LastUpdated makes GetTodayWorkoutCache treat the day as fresh for
                    // the next two hours.
                    _offlineCache.TodaysWorkouts.LastUpdated = DateUtils.SysMillis();
                }
            }
        }

        /// <summary>
        /// Sums the cached day's workouts, skipping the one given. A workout is skipped when its ID
        /// equals the given non-empty ID, or when both have an ID (or both lack one) and the start
        /// times are equal. A missing cache or list gives empty stats.
        /// </summary>
        private DayWorkoutStats CalcTodayStat(DayWorkoutCache workoutCache, Workout currentWorkoutToExclude)
        {
            if (workoutCache == null || workoutCache.DayWorkouts == null)
            {
                return new DayWorkoutStats();
            }

            DayWorkoutStats ret = new DayWorkoutStats();

            ret.DayStartMSTimestamp = workoutCache.DayStartMSTimestamp;
            foreach (Workout wo in workoutCache.DayWorkouts)
            {
                if (currentWorkoutToExclude == null || ((string.IsNullOrEmpty(currentWorkoutToExclude.WorkoutID) || currentWorkoutToExclude.WorkoutID != wo.WorkoutID) && ((string.IsNullOrEmpty(currentWorkoutToExclude.WorkoutID) != string.IsNullOrEmpty(wo.WorkoutID)) || currentWorkoutToExclude.StartTime != wo.StartTime)))
                {
                    ret.DayCalories += wo.Calories;
                    // Duration counts only when an end time is set and lies after the start. For
                    // example, start 1,000 and end 1,450 add 450 seconds; an end of 0 adds none.
                    if (wo.EndTime != 0 && wo.EndTime > wo.StartTime)
                    {
                        ret.DaySeconds += (int)(wo.EndTime - wo.StartTime);
                    }
                    ret.DaySquats += wo.Squats;
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the cached workouts for the day containing the given start time, or today,
        /// refetching when the cache is missing, for another day or older than two hours. With a
        /// same-day cache it asks the API only for changes since LastUpdated and merges them in.
        /// When nobody is logged in it returns an empty, unstored DayWorkoutCache.
        /// </summary>
        private async Task<DayWorkoutCache> GetTodayWorkoutCache(bool forceUpdate, long? currentWorkoutStartStampSeconds = null)
        {
            if (!_api.IsLoggedIn)
            {
                _logger.LogError($"Unable to get today's workout calories because no user is logged in");
                return new DayWorkoutCache();
            }

            // Bio data is fetched first because the day bounds are computed from it.
            var bioData = await GetBioData();

            long dayStartStamp;
            long dayEndStamp;

            // A null argument makes this lifted comparison false, so today's bounds are used; zero
            // or negative values do the same.
            if (currentWorkoutStartStampSeconds > 0)
            {
                dayStartStamp = DateUtils.DayStartMilliseconds(bioData, currentWorkoutStartStampSeconds.Value * 1000);
                dayEndStamp = DateUtils.DayEndMilliseconds(bioData, currentWorkoutStartStampSeconds.Value * 1000);
            }
            else
            {
                dayStartStamp = DateUtils.TodayStartMilliseconds(bioData);
                dayEndStamp = DateUtils.TodayEndMilliseconds(bioData);
            }

            bool needsCacheUpdate = true;
            DayWorkoutCache workoutCache = null;
            long? cacheLastModified = null;
            if (_offlineCache.TodaysWorkouts != null && _offlineCache.TodaysWorkouts.Item == null)
            {
                _offlineCache.TodaysWorkouts = null;
            }

            if (_offlineCache.TodaysWorkouts != null)
            {
                long workoutDayStart = _offlineCache.TodaysWorkouts.Item.DayStartMSTimestamp;
                // A cached day whose start lies outside the requested day's bounds is discarded,
                // and the fetch below then replaces the whole list.
                if (workoutDayStart < dayStartStamp || workoutDayStart > dayEndStamp)
                {
                    //the workouts in the cache are for a different day..  we will need to replace them
                    _logger.LogInformation("Cached today's workout stats are for a different day.");
                    _offlineCache.TodaysWorkouts = null;
                }
                else
                {
                    cacheLastModified = _offlineCache.TodaysWorkouts.LastUpdated;
                    // The age in whole seconds is compared with 7,200. For example, a cache
                    // updated 90 minutes ago (5,400 s) is used as is; one updated three hours ago
                    // is refreshed with cacheLastModified as the filter.
                    if (((DateUtils.SysMillis() - _offlineCache.TodaysWorkouts.LastUpdated) / 1000) < CACHE_TODAY_STATS_SECONDS)
                    {
                        //cache isn't old enough to be stale, no update needed
                        needsCacheUpdate = false;
                        workoutCache = _offlineCache.TodaysWorkouts.Item;

                    }
                }
            }

            //otherwise the cache was empty or stale, so we need to get a fresh copy
            if (workoutCache == null)
            {
                // A new day object starts with a null workout list. The API result or the offline
                // fallback below fills it.
                workoutCache = new DayWorkoutCache()
                {
                    DayStartMSTimestamp = dayStartStamp,
                };
                needsCacheUpdate = true;
            }

            // forceUpdate fetches even a fresh cache, and makes failures other than network errors
            // throw instead of falling back.
            if (needsCacheUpdate || forceUpdate)
            {
                try
                {
                    _logger.LogInformation($"Updating today's ({DateTimeOffset.FromUnixTimeMilliseconds(dayStartStamp).Date.ToString()}) workouts calories...");
                    List<Workout> workouts = null;
                    bool networkOffline = false;
                    if (await _connectionChecker.CheckInternetUp())
                    {
                        try
                        {
                            workouts = await _api.GetWorkouts(dayStartStamp, dayEndStamp, cacheLastModified);
                            // cacheLastModified is set only when a cache for the same day exists.
                            // In that case the API returns only workouts changed since then, and
                            // they are merged one by one into the cached day, which stays the
                            // day's cache. Without it the returned list replaces the day's list.
                            if (cacheLastModified.HasValue)
                            {
                                //incremental caching update, we're going to merge in the new values to any existing
                                workoutCache = _offlineCache.TodaysWorkouts.Item;
                                // UpdateCacheWithWorkout writes into
                                // _offlineCache.TodaysWorkouts.Item, which is the same object
                                // workoutCache was just set to.
                                foreach (var newWo in workouts)
                                {
                                    UpdateCacheWithWorkout(newWo);
                                }
                            }
                            else
                            {
                                //This is a whole new list from the API (we did not use the cachelast modified filter).  so overwrite it
                                workoutCache.DayWorkouts = workouts;
                            }

                            _logger.LogInformation($"Got today's workouts from API.");
                        }
                        catch (BelroriaApiNetworkException yax)
                        {
                            _logger.LogWarning(yax, "Didn't get today's workouts from API because of a network problem.");
                            networkOffline = true;
                        }
                    }
                    else
                    {
                        networkOffline = true;
                    }

                    // Only network failures reach this fallback. Other exceptions skip to the
                    // catch below.
                    if (networkOffline)
                    {
                        _logger.LogWarning("Getting today's workouts, internet is unavailable");

                        //API call failed, so now try to fall back on the cache if it is for the same day
                        if (_offlineCache.TodaysWorkouts != null && _offlineCache.TodaysWorkouts?.Item.DayStartMSTimestamp == dayStartStamp)
                        {
                            // The cached list is reused only if its day start equals the requested
                            // day start exactly.
                            workoutCache = _offlineCache.TodaysWorkouts.Item;
                        }
                        //otherwise assume there are no workouts for the day if they couldn't be retrieved from the API or from cache
                        else if (workoutCache.DayWorkouts == null)
                        {
                            _logger.LogWarning("Day workouts were null, creating a new list!");
                            workoutCache.DayWorkouts = new List<Workout>();
                        }
                    }
                    //now we should have either an updated list or a previously cached one, save it (override what's in the cache)
                    _logger.LogInformation($"Got today's workouts from API.");
                    // The chosen list replaces the cached day, including an empty list when
                    // nothing could be fetched, and is saved.
                    if (_offlineCache.TodaysWorkouts == null)
                    {
                        _offlineCache.TodaysWorkouts = new CacheItem<DayWorkoutCache>(workoutCache);
                    }
                    else
                    {
                        _offlineCache.TodaysWorkouts.SetItem(workoutCache);
                    }

                    SaveCache();
                }
                catch (Exception ex)
                {
                    // For a non-forced call the method returns workoutCache as it stood when the
                    // exception hit; its DayWorkouts may still be null.
                    _logger.LogError(ex, $"Get today workout stats failed API call with exception.");
                    //was forcing the update, fall out to the throw
                    if (forceUpdate)
                    {
                        throw new BelroriaApiException("Failed to get today's workouts from API", ex);
                    }
                    else
                    {
                        _logger.LogInformation($"Using cached stats...");
                    }
                }
            }

            return workoutCache;
        }

        /// <summary>
        /// Empties the cache and then deletes every file in the offline workout folder. Files are
        /// deleted only when a user is logged in; with nobody logged in they stay for a later
        /// upload.
        /// </summary>
        public void ResetCache()
        {
            ClearCache();
            _logger.LogInformation($"Checking for any offline cahched workouts that need to be deleted on reset...");
            if (!Directory.Exists(_pathProvider.GetOfflineWorkoutPath()))
            {
                _logger.LogInformation($"There is no OfflineWorkout directory, therefore no workouts to delete");
                return;
            }
            string[] files = Directory.GetFiles(_pathProvider.GetOfflineWorkoutPath());
            if (files.Length < 1)
            {
                _logger.LogInformation($"There are no offline cached workouts to upload.");
                return;
            }
            if (!_api.IsLoggedIn)
            {
                _logger.LogInformation($"No user is logged in, cannot upload cached workouts.");
                return;
            }
            
            _logger.LogInformation($"Found {files.Length} cached workouts to upload");
            foreach (var file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unable to delete offline cached workout!");
                }                
            }
        }

        /// <summary>
        /// Registers a new workout with the API when online, rescues any unfinished earlier
        /// in-progress workout, stores the new one as in progress, and starts an offline upload
        /// pass. It returns true whenever it completes, whatever the API answered.
        /// </summary>
        public async Task<bool> TryStartWorkout(Workout workout)
        {
            bool tryUploadOffline = true;
            if (await _connectionChecker.CheckInternetUp())
            {
                try
                {
                    await _api.BeginWorkout(workout);
                }
                catch (BelroriaApiNetworkException yax)
                {
                    _logger.LogError(yax, $"Network exception trying to begin workout against API.  Workout will likely be recorded offline.");
                    // Network failures skip the upload pass at the end; other API errors still
                    // allow it.
                    tryUploadOffline = false;
                }
                catch (BelroriaApiException yax)
                {
                    _logger.LogError(yax, $"Api exception trying to begin workout.");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Exception trying to begin workout against API.  Workout will likely be recorded offline.");
                }
            }
            else
            {
                tryUploadOffline = false;
            }
            _logger.LogInformation($"Storing just started in progress workout");
            // An earlier in-progress workout is either discarded, if everything was already
            // submitted, or finalized. FinalizeWorkout itself clears InProgressWorkout and saves
            // before the new workout is stored below.
            if (_offlineCache.InProgressWorkout != null)
            {
                try
                {
                    _logger.LogWarning($"inProgress workout was not null while starting a workout, cached workout will be lost!");
                    //rescue any workout that may have been in process
                    if (!_offlineCache.InProgressWorkout.Item.IsAllSubmittedToServer)
                    {
                        if (_offlineCache.InProgressWorkout.Item.IsStillUpdatable)
                        {
                            //it had some activities that hadnt been pushed to the server, so finalize it
                            _logger.LogInformation($"inProgress workout has unsubmitted data but is still updatable, so it is being finalized.");
                            // A still-updatable workout is finalized as is and keeps its ID.
                            await FinalizeWorkout(_offlineCache.InProgressWorkout.Item);
                            //do not upload as "new", becasue it still has a valid ID, letting the server calculate the far more accurate final end time
                        }
                        else
                        {
                            _logger.LogInformation($"inProgress workout has unsubmitted data but is not updatable, so it is being split and finalized.");
                            //the existing cached wrkout is finished (either not yet updatable from the API or out of the 20 minute window)
                            //so we're going to remove the ID AND the final timestamp, so it's treated as a new workout when it's submitted for finalization
                            Workout newWorkout = _offlineCache.InProgressWorkout.Item.CreateOfflineWorkoutFromUnsubmittedData();
                            // Otherwise only the unsubmitted part is copied out by
                            // CreateOfflineWorkoutFromUnsubmittedData and finalized as a separate
                            // workout.
                            await FinalizeWorkout(newWorkout);
                            //this will store it to the cache to save offline or upload, once the upload is called we will blow it away
                        }
                    }
                    else
                    {
                        _logger.LogInformation($"inProgress workout was all submitted to server, so it will be removed");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Exception trying to preserve previously cached workout as offline");
                }
            }

            // The new workout replaces whatever is in progress, including a workout whose rescue
            // threw.
            _offlineCache.InProgressWorkout = new CacheItem<Workout>(workout);
            SaveCache();

            if (tryUploadOffline)
            {
                // The returned task is not awaited, so TryStartWorkout returns while the upload
                // pass may still be running.
                TryUploadOfflineWorkouts(true);
            }

            return true;
        }

        /// <summary>
        /// Stores the workout as the in-progress one and saves, even if storing throws. Unless
        /// cacheOnly is set, it then sends the update to the API when the workout has an ID. API
        /// and connectivity failures are thrown to the caller after the cache is written. A workout
        /// without an ID is only cached.
        /// </summary>
        public async Task<bool> TryUpdateWorkout(Workout workout, bool cacheOnly = false)
        {

            try
            {
                _logger.LogInformation($"Storing updated in progress workout");

                //this will probably always be the case, but don't be dumb, refer to the back to the same cached data every time
                if (_offlineCache.InProgressWorkout?.Item != null && _offlineCache.InProgressWorkout.Item.InternalIdentifier == workout.InternalIdentifier)
                {
                    //aw, it's the exact same object..  so just save it
                    _logger.LogDebug($"In progress workout object matches object being updated.");
                    // All four branches store workout.Clone(). They differ only in whether a new
                    // CacheItem is created and in what gets logged.
                    _offlineCache.InProgressWorkout.SetItem(workout.Clone());
                }
                else if (_offlineCache.InProgressWorkout == null)
                {
                    _logger.LogError($"Updating workout but in progress workout is null... this will happen when an update fails and a new workout is started.");
                    _offlineCache.InProgressWorkout = new CacheItem<Workout>(workout.Clone());
                }
                else if (_offlineCache.InProgressWorkout.Item.WorkoutID == null != (workout.WorkoutID == null) || !workout.WorkoutID.Equals(_offlineCache.InProgressWorkout.Item.WorkoutID))
                {
                    //it's a different object and they have different workout IDs, so replace the in progress workout as if it just got finalized
                    _logger.LogWarning($"In progress workout has a different ID than the workout being updated. In prgoress workout will be replaced!");
                    // Because == and != share precedence and bind left to right, the condition
                    // reads (cached ID is null) != (new ID is null). It is therefore true when
                    // exactly one ID is null, or when both are set and Equals finds them
                    // different.
                    _offlineCache.InProgressWorkout.SetItem(workout.Clone());
                }
                else
                {
                    //different objects, but with matching IDs.. *should* be safe to overwrite
                    _logger.LogInformation($"In progress workout is a different object, but workout IDs match. It will be safely overwritten.");
                    _offlineCache.InProgressWorkout.SetItem(workout.Clone());
                }
            }
            catch (Exception wtf)
            {
                _logger.LogError(wtf, "Exception saving workout cache");
            }
            finally
            {
                // Runs even when storing threw, so the disk always gets whatever state the cache
                // reached.
                SaveCache();
            }

            if (!cacheOnly)
            {
                _logger.LogInformation($"Update workout submitting to api");
                if (!string.IsNullOrEmpty(workout.WorkoutID))
                {
                    Exception toThrow = null;
                    if (await _connectionChecker.CheckInternetUp(true))
                    {
                        try
                        {
                            await _api.UpdateWorkout(workout);
                        }                        
                        catch (BelroriaApiException yax)
                        {
                            // API exceptions are rethrown without logging here; other exceptions
                            // are logged first.
                            toThrow = yax;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Workout update failed.");
                            toThrow = ex;
                        }
                        if (toThrow != null)
                        {
                            throw toThrow;
                        }
                    }
                    else
                    {
                        _logger.LogWarning($"Internet is unavailable updating workout");
                        // Offline updates are reported as a network exception, after the cache was
                        // already written above.
                        throw new BelroriaApiNetworkException("Internet is unavailable");
                        
                    }                    
                }
            }
            else
            {
                _logger.LogInformation($"Update workout only updated cache, not submitting to api");
            }
            return true;
        }

        /// <summary>
        /// Uploads every file in the offline workout folder and decides each file's fate from the
        /// API's answer. If any upload got a 409 and was split, the first call runs once more to
        /// upload the split files. The work runs on a thread-pool thread and blocks on the
        /// connection check.
        /// </summary>
        public async Task TryUploadOfflineWorkouts(bool firstCall = true)
        {
            await Task.Run(() =>
            {
                if (!_connectionChecker.CheckInternetUp().Result)
                {
                    _logger.LogInformation($"Internet is unavailable, will not try to upload offline workouts.");                    
                    return;
                }
                // WaitOne without a timeout blocks until the slot is free, so a second concurrent
                // pass waits for the first rather than running alongside it.
                if (!_uploadOfflineLock.WaitOne())
                {
                    _logger.LogInformation($"Upload offline lock was already acquired");
                    return;
                }
                // Set from the upload continuations; read in the finally block after all the
                // waiting.
                bool didSplitAnyWorkout = false;
                _logger.LogInformation($"Acquired upload offline lock");
                try
                {
                    if (!Directory.Exists(_pathProvider.GetOfflineWorkoutPath()))
                    {
                        _logger.LogInformation($"There is no OfflineWorkout directory, therefore no workouts to upload");
                        return;
                    }

                    _logger.LogInformation($"Checking for any offline cached workouts that need to be uploaded...");
                    // Every file in the folder is treated as a workout, including split_ files
                    // from an earlier 409.
                    string[] files = Directory.GetFiles(_pathProvider.GetOfflineWorkoutPath());
                    if (files.Length < 1)
                    {
                        _logger.LogInformation($"There are no offline cached workouts to upload.");
                        return;
                    }
                    if (!_api.IsLoggedIn)
                    {
                        _logger.LogInformation($"No user is logged in, cannot upload cached workouts.");
                        return;
                    }
                    _logger.LogInformation($"Found {files.Length} cached workouts to upload");
                    List<Task> outstandingTasks = new List<Task>();
                    foreach (var file in files)
                    {
                        Workout wo = null;

                        try
                        {
                            _logger.LogInformation($"Trying to upload offline cached workout: " + file);
                            // A file that cannot be read or parses to null is deleted, so it is
                            // not retried on every pass.
                            wo = _json.DeserializeObject<Workout>(File.ReadAllText(file));
                            if (wo == null)
                            {
                                throw new Exception($"Workout could not be parsed!");
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, $"Exception trying to load offline workout, deleting it");
                            try
                            {
                                File.Delete(file);
                            }
                            catch (Exception ex2)
                            {
                                _logger.LogError(ex2, $"Unable to delete offline cached workout file after uploading! This may result in duplicate data for: {file}");
                            }
                            continue;
                        }

                        // Workouts under one calorie would be rejected with 400, so they
                        // are deleted without an upload.
                        if (wo.Calories < 1)
                        {
                            // The API rejects these with a 400, so they are deleted without an
                            // upload.
                            _logger.LogError($"Offline workout got stored with less than one calorie. Disposing of it.");
                            //don't upload this worthless workout, it will 400 anyway
                            try
                            {
                                File.Delete(file);
                            }
                            catch (Exception ex2)
                            {
                                _logger.LogError(ex2, $"Unable to delete offline cached workout file after uploading! This may result in duplicate data for: {file}");
                            }
                            continue;
                        }
                        // A missing end time is rebuilt from the last activity's Timestamp plus
                        // Duration, both in milliseconds, then divided by 1000. For example,
                        // 1,000,000 + 30,000 ms gives an end time of 1,030 s. With no activity the
                        // end is set to start + 60 s.
                        if (wo.EndTime == 0)
                        {
                            if (wo.Activity.Count > 0)
                            {
                                _logger.LogError($"Offline workout doesn't have an end time. Setting it to the last timestamp of the last activity");
                                var lastAct = wo.Activity[wo.Activity.Count - 1];
                                wo.EndTime = (lastAct.Timestamp + lastAct.Duration) / 1000;
                            }
                            else
                            {
                                _logger.LogError($"Offline workout doesn't have an end time and has no activity. Guessing its end time as 60 seconds.");
                                wo.EndTime = wo.StartTime + 60;
                            }
                        }

                        // Each upload starts without waiting, so uploads run concurrently. Its
                        // continuation deletes the file on success and decides on failures from
                        // the exception types found inside the AggregateException.
                        outstandingTasks.Add(_api.FinalizeWorkout(wo).ContinueWith(x =>
                        {
                            if (x.Exception != null)
                            {
                                _logger.LogError(x.Exception, $"Exception trying to upload offline workout {file}");
                                // An invalid-workout exception means the server will never accept
                                // the file, so it is deleted.
                                if (Utils.Utils.HasException(x.Exception.InnerExceptions, typeof(BelroriaApiInvalidWorkoutException)))
                                {
                                    _logger.LogError($"API indicated the workout is invalid. This workout will be deleted, it is lost.");
                                    try
                                    {
                                        File.Delete(file);
                                    }
                                    catch (Exception ex2)
                                    {
                                        _logger.LogError(ex2, $"Unable to delete offline cached workout file after uploading! This may result in duplicate data for: {file}");
                                    }
                                }
                                else if (Utils.Utils.HasException(x.Exception.InnerExceptions, typeof(BelroriaApiException)))
                                {
                                    BelroriaApiException apiEx = (BelroriaApiException)Utils.Utils.GetExceptionOf(x.Exception.InnerExceptions, typeof(BelroriaApiException));
                                    if (apiEx != null && apiEx.HasCode)
                                    {
                                        // A 409 means the ID is already taken. The file is deleted
                                        // and replaced by a split_-prefixed file holding only the
                                        // unsubmitted data. If the delete fails, nothing is
                                        // written and the original stays.
                                        if (apiEx.Code == 409)
                                        {
                                            //this workout cannot be uploaded because it has the same ID as other workout data, which means something went very wrong
                                            //so we're going to split off the upubmitted data to actually give it a fair shot of being uploaded
                                            _logger.LogWarning($"Workout submission failed because a workout with the same ID already exists! Attempting to split out workout.");
                                            try
                                            {
                                                File.Delete(file);
                                            }
                                            catch (Exception ex2)
                                            {
                                                _logger.LogError(ex2, $"Unable to delete offline cached workout file after uploading! This may result in duplicate data for: {file}");
                                                return;
                                            }


                                            //now write a new workout with just the unsubmitted data
                                            File.WriteAllText(Path.Combine(Path.GetDirectoryName(file), "split_" + Path.GetFileName(file)), _json.SerializeObject(wo.CreateOfflineWorkoutFromUnsubmittedData()));
                                            didSplitAnyWorkout = true;
                                        }
                                        else if (apiEx.Code >= 400 && apiEx.Code < 500)
                                        {
                                            //any other 400 indicates the workout simply won't be accepted by the server under any circumstances, so delete it
                                            _logger.LogError("Server threw a 400-500 trying to upload this offline workout. It will be destroyed. Some data may be lost.");
                                            // Any other 4xx, including 401 and 403 unlike in
                                            // FinalizeWorkout, deletes the file. A 5xx or an
                                            // exception without a code leaves it for the next
                                            // pass.
                                            try
                                            {
                                                File.Delete(file);
                                            }
                                            catch (Exception ex2)
                                            {
                                                _logger.LogError(ex2, $"Unable to delete offline cached workout file after uploading! This may result in duplicate data for: {file}");
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Non-API failures such as network errors keep the file for a
                                    // later pass.
                                    _logger.LogError(x.Exception, $"An unhandled exception occurred while trying to upload workout {file}");
                                }
                            }
                            else
                            {
                                _logger.LogInformation($"Offline workout was uploaded successfully, deleting the localy copy.");
                                try
                                {
                                    File.Delete(file);
                                }
                                catch (Exception ex2)
                                {
                                    _logger.LogError(ex2, $"Unable to delete offline cached workout file after uploading! This may result in duplicate data for: {file}");
                                }
                            }
                        }));
                    }
                    if (outstandingTasks.Count > 0)
                    {
                        _logger.LogInformation($"Waiting for tasks to complete to unlock...");
                        // Waits up to 300,000 ms (five minutes). After a timeout the lock is
                        // released while the remaining uploads, and their file deletions, are
                        // still running.
                        Task.WaitAll(outstandingTasks.ToArray(), (int)TimeSpan.FromMinutes(5).TotalMilliseconds);
                        _logger.LogInformation($"Tasks completed");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Exception in main upload offline workouts function");
                }
                finally
                {
                    _uploadOfflineLock.Release();
                    _logger.LogInformation($"Released upload offline lock");
                    // The second pass runs after the lock is released and passes firstCall false,
                    // so one call runs at most two passes. For example, one 409 yields a split_
                    // file that is uploaded in the second pass; a further 409 on it leaves a
                    // split_split_ file for a later call.
                    if (didSplitAnyWorkout && firstCall)
                    {
                        _logger.LogInformation($"Split one or more workouts during the call to TryUploadOfflineWorkouts, trying to upload offline workouts one more time.");
                        TryUploadOfflineWorkouts(false).Wait();
                    }
                }
            });
        }

        /// <summary>
        /// Returns the ML model for a game, client version and platform, cached for a day under a
        /// combined lower-cased key. For example, gameID null, clientVersion "1.2" and platform
        /// null give "Default" + "1.2" + "VR", which becomes "default1.2vr". With no API result and
        /// no cache it returns null.
        /// </summary>
        public async Task<MLModel> GetMLModel(string gameID, string clientVersion, string platform)
        {
            CacheItem<MLModel> cached = null;
            string key = "";
            if (string.IsNullOrWhiteSpace(gameID))
            {
                key += "Default";
            }
            else
            {
                key += gameID;
            }
            key += (clientVersion ?? "0.0.0.0") + (platform ?? "VR");
            key = key.ToLower();
            lock (_offlineCache)
            {
                if (_offlineCache.MLModels.ContainsKey(key))
                {
                    cached = _offlineCache.MLModels[key];
                    if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < cached.LastUpdated + (1000 * CACHE_ML_MODEL_SECONDS))
                    {
                        _logger.LogInformation($"Returning ML model from cache");
                        return cached.Item;
                    }
                }
            }
            MLModel model = null;
            if (await _connectionChecker.CheckInternetUp())
            {
                try
                {
                    model = await _api.GetMLModel(gameID, clientVersion, platform);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Exception getting ML model from API.");
                }
            }
            else
            {
                _logger.LogWarning("Internet is unavailable, not getting ML model from API.");
            }
            if (model != null)
            {
                lock (_offlineCache)
                {
                    if (cached != null)
                    {
                        cached.SetItem(model);
                    }
                    else if (_offlineCache.MLModels.ContainsKey(key))
                    {
                        // Covers an entry for the key that another call added between the first
                        // lookup and now.
                        _offlineCache.MLModels[key].SetItem(model);
                    }
                    else
                    {
                        _offlineCache.MLModels.Add(key, new CacheItem<MLModel>(model));
                    }
                    // Every fetched model is saved, whether or not it changed.
                    SaveCache();
                }
                return model;
            }
            else
            {
                if (cached != null)
                {
                    _logger.LogWarning($"Using old cache for ML Model key {key}");
                    return cached.Item;
                }
                else
                {
                    _logger.LogError($"No cache for ML model key {key} and API request failed.");
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the blacklisted game IDs, refreshed from the API once a day. A fetched list is
        /// kept in memory only and reaches disk with the next SaveCache. When the API fails and no
        /// list is cached, the built-in defaults are returned.
        /// </summary>
        public async Task<List<string>> GetBlacklistedGameIDs()
        {
            lock (_offlineCache)
            {
                if (_offlineCache.BlacklistedGameIDs?.Item != null)
                {
                    if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < _offlineCache.BlacklistedGameIDs.LastUpdated + (1000 * CACHE_BLACKLIST_SECONDS))
                    {
                        return _offlineCache.BlacklistedGameIDs.Item;
                    }
                }
            }

            if (await _connectionChecker.CheckInternetUp())
            {
                try
                {
                    var blacklist = await _api.GetBlacklistedGameIDs();
                    if (_offlineCache.BlacklistedGameIDs == null)
                    {
                        _offlineCache.BlacklistedGameIDs = new CacheItem<List<string>>(blacklist);
                    }
                    else
                    {
                        _offlineCache.BlacklistedGameIDs.SetItem(blacklist);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to get blacklisted game IDs from API.  Using cache or default.");
                }
            }
            else
            {
                _logger.LogWarning("Internet is unavailable, can't get blacklisted game IDs");
            }

            // Reached after a refresh attempt. A stale cached list, or the defaults seeded by
            // LoadCache, is returned if the fetch failed.
            if (_offlineCache.BlacklistedGameIDs?.Item != null)
            {
                return _offlineCache.BlacklistedGameIDs.Item;
            }

            return DefaultBlacklistedGameIDs;
        }

        /// <summary>
        /// Returns the combined widget app data. The cache is served only when it is less than a
        /// day old and the previous call was under 30 minutes ago; otherwise the data is fetched.
        /// When nobody is logged in it returns an empty object without touching the cache or the
        /// call timestamp.
        /// </summary>
        public async Task<CombinedWidgetAppData> GetWidgetAppData()
        {
            if (!_api.IsLoggedIn)
            {
                _logger.LogWarning("GetWidgetAppData called when API is not logged in, returning empty");
                return new CombinedWidgetAppData();
            }
            try
            {
                CacheItem<CombinedWidgetAppData> cached = null;
                lock (_offlineCache)
                {
                    if (_offlineCache.WidgetAppData != null)
                    {
                        cached = _offlineCache.WidgetAppData;
                        if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < cached.LastUpdated + (1000 * CACHE_WIDGET_APPDATA_SECONDS))
                        {
                            if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _lastGetWidgetAppDataCall < (1000 * IDLE_EXPIRE_CACHE_WIDGET_APPDATA_SECONDS))
                            {
                                return cached.Item;
                            }
                        }
                    }
                }
                if (await _connectionChecker.CheckInternetUp())
                {
                    try
                    {
                        // A successful fetch replaces the whole cached object, including anything
                        // WebSocket pushes merged in, and is saved at once.
                        var widgetData = await _api.GetWidgetAppData();
                        lock (_offlineCache)
                        {
                            if (_offlineCache.WidgetAppData == null)
                            {
                                _offlineCache.WidgetAppData = new CacheItem<CombinedWidgetAppData>(widgetData);
                            }
                            else
                            {
                                _offlineCache.WidgetAppData.SetItem(widgetData);
                            }
                            SaveCache();
                        }
                        return widgetData;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Exception getting widget app data");
                    }
                }
                else
                {
                    _logger.LogWarning($"Internet is unavailable, can't get widget app data");
                }
                //expire the cache item in five minutes
                var lastUpdated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (1000 * CACHE_WIDGET_APPDATA_SECONDS) + (1000 * 60 * 5);
                if (cached != null)
                {
                    cached.LastUpdated = lastUpdated;
                }
                else
                {
                    lock (_offlineCache)
                    {
                        // With no cached data at all, an empty object is cached under the same
                        // five-minute expiry and returned, so callers get an empty result rather
                        // than null.
                        _offlineCache.WidgetAppData = new CacheItem<CombinedWidgetAppData>(new CombinedWidgetAppData());
                        _offlineCache.WidgetAppData.LastUpdated = lastUpdated;
                        cached = _offlineCache.WidgetAppData;
                    }
                }
                return cached.Item;
            }
            finally
            {
                // Runs on every return inside the try, cache hits included, so steady use keeps
                // the 30-minute idle window open.
                _lastGetWidgetAppDataCall = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
        }

        /// <summary>
        /// Returns the user's widget apps, cached for a day, or until an app-list push clears them.
        /// A fetched list is not saved here. With no API result and no cached list it throws.
        /// </summary>
        public async Task<List<WidgetApp>> GetUserApps()
        {
            lock (_offlineCache)
            {
                if (_offlineCache.Apps?.Item != null)
                {
                    if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < _offlineCache.Apps.LastUpdated + (1000 * CACHE_APPS_SECONDS))
                    {
                        return _offlineCache.Apps.Item;
                    }
                }
            }

            if (await _connectionChecker.CheckInternetUp())
            {
                try
                {
                    var apps = await _api.GetUserWidgetApps();
                    if (_offlineCache.Apps == null)
                    {
                        _offlineCache.Apps = new CacheItem<List<WidgetApp>>(apps);
                    }
                    else
                    {
                        _offlineCache.Apps.SetItem(apps);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to get apps from API.  Using cache or default.");
                }
            }
            else
            {
                _logger.LogWarning("Internet is unavailable, can't get user apps.  Using cache or default.");
            }

            // A stale cached list is returned when the fetch failed or the network was down.
            if (_offlineCache.Apps?.Item != null)
            {
                return _offlineCache.Apps.Item;
            }

            _logger.LogError("Failed to get apps from API and there is no cache!");
            // Unlike the other getters there is no stub fallback, so callers must handle this
            // exception.
            throw new Exception("Unable to get widget apps and there is no cache available!");
            
        }
    }
}
