/*
 * Runs the life cycle of a single tracked workout: it starts one from an app's game document and
 * the user's bio data, pushes tracked data to the data provider every 30 seconds, and ends,
 * resumes, restarts or reloads it from the provider's cache. Public actions take one shared
 * SemaphoreSlim and then call the matching Internal method. Internal methods call each other
 * directly, because the semaphore is not reentrant. The tracking manager holds live activity,
 * which DumpToWorkout copies into CurrentWorkout before each update or submission. A one-shot
 * timer, armed only while IsRunning, calls UpdateWorkout, and UpdateWorkout re-arms it, which
 * keeps the cycle going.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Exceptions;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Models.WebSocketMessages;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.Services {
    public class WorkoutService : IWorkoutService {
        /// <summary>
        /// Used as the timer's due time with an infinite period, so each arming produces exactly
        /// one tick 30 seconds later.
        /// </summary>
        private const int UPDATE_WORKOUT_FREQUENCY_MS = 30000;
        private const int MIN_CALS_TO_PRESERVE_SPLIT_WORKOUT = 10;

        private Level[] _currentLevels;

        private ILogger _logger;
        private IDataProvider _data;
        private ITrackingManager _tracking;
        private IPluginManager _pluginManager;
        private IAppUIInterface _appInterface;
        private IWebSocketMessageReceiver<UserProfileChanged> _socketProfileChange;
        private Timer _updateWorkoutTimer;
        /// <summary>
        /// Guards creating and rescheduling the timer, since Start, Stop and the update path can
        /// run on different threads.
        /// </summary>
        private object _updateTimerMutex = new object();
        /// <summary>
        /// Initial and maximum count of 1, so only one public workout action runs at a time. A
        /// public method called while the semaphore is held would wait forever.
        /// </summary>
        private SemaphoreSlim _workoutActionSemaphore = new SemaphoreSlim(1, 1);

        public WorkoutService(ILogger<WorkoutService> logger, IDataProvider data, ITrackingManager tracking,
            IPluginManager pluginManager, IWebSocketMessageReceiver<UserProfileChanged> socketProfileChange) {
            _logger = logger;
            _data = data;
            _tracking = tracking;
            _pluginManager = pluginManager;
            _socketProfileChange = socketProfileChange;

            // The handler runs on the receiver's thread without taking the workout semaphore.
            _socketProfileChange.MessageReceived += _socketProfileChange_MessageReceived;
        }



        /// <summary>
        /// Ignores profiles for another user, comparing UIDs case-insensitively. It accepts a
        /// profile only if it is strictly newer: with current Last_modified 1000, an incoming 1000
        /// is dropped and 1001 is applied. With no current bio data, the baseline is 0.
        /// </summary>
        private void _socketProfileChange_MessageReceived(object sender, UserProfileChanged e) {
            if (String.Compare(_data.LoggedInUserId, e.Uid, true) != 0) {
                _logger.LogWarning("UID of incoming websocket user profile doesn't match current user!");
                return;
            }

            if (e.NewProfile != null && e.NewProfile.Last_modified > (CurrentBioData?.Last_modified ?? 0)) {
                _logger.LogInformation("WorkoutService updating current bio data");
                CurrentBioData = e.NewProfile;
                _tracking.UpdateBioData(CurrentBioData);
            }
        }

        public string LoggedInUserId => _data?.LoggedInUserId;
        public string CurrentWorkoutMetadata { get; private set; }
        /// <summary>
        /// Stores the metadata and forwards it to the tracker. Passing null clears it, which start
        /// and end both do.
        /// </summary>
        public void SetWorkoutMetadata(string metadata) {
            CurrentWorkoutMetadata = metadata;
            _tracking?.SetWorkoutMetadata(metadata);
        }

        /// <summary>
        /// Does nothing while the service is stopped. The timer is created once and only
        /// rescheduled afterwards; because its period is infinite, every tick must be followed by
        /// another call here or updates stop.
        /// </summary>
        private void StartUpdateTimer() {
            lock (_updateTimerMutex) {
                if (!IsRunning) {
                    return;
                }
                if (_updateWorkoutTimer == null) {
                    _updateWorkoutTimer = new Timer(UpdateWorkoutTimer_Tick, null, UPDATE_WORKOUT_FREQUENCY_MS, Timeout.Infinite);
                } else {
                    _updateWorkoutTimer.Change(UPDATE_WORKOUT_FREQUENCY_MS, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Pauses the timer without disposing it, so StartUpdateTimer can reschedule the same
        /// instance later.
        /// </summary>
        private void StopUpdateTimer() {
            lock (_updateTimerMutex) {
                if (_updateWorkoutTimer != null) {
                    _updateWorkoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
        }

        public bool IsRunning { get; private set; }
        /// <summary>
        /// Null when there is no tracking manager.
        /// </summary>
        public CalcMetrics CalculationMetrics { get => _tracking?.CalculationMetrics; }

        public bool IsLoggedIn {
            get {
                return _data.IsLoggedIn;
            }
        }

        public bool IsWorkoutInProgress {
            get {
                return CurrentWorkout != null;
            }
        }

        /// <summary>
        /// Null means no workout is in progress; IsWorkoutInProgress reads this.
        /// </summary>
        private Workout CurrentWorkout { get; set; }

        /// <summary>
        /// Copies the tracker's current data into the workout without the final flag that
        /// EndWorkoutInternal uses, and without taking the semaphore.
        /// </summary>
        public Workout UpdateAndGetCurrentWorkout() {
            if (CurrentWorkout is null)
                return null;

            _tracking.DumpToWorkout(CurrentWorkout);
            return CurrentWorkout;
        }

        public BioData CurrentBioData { get; private set; }
        public GameDocument CurrentGameDocument { get; private set; }
        public Level[] CurrentLevels { get => _currentLevels; }

        public async Task ResumeOrRestartCurrentWorkout() {
            await _workoutActionSemaphore.WaitAsync();
            try {
                await ResumeOrRestartCurrentWorkoutInternal();
            } finally {
                _workoutActionSemaphore.Release();
            }
        }

        /// <summary>
        /// The restart needs AppInfo with a GameID, so both are checked first. Data not yet on the
        /// server is split off and submitted before a fresh workout starts. On any failure
        /// CurrentWorkout is cleared and the exception is rethrown, so callers are left with no
        /// workout.
        /// </summary>
        private async Task SubmitAndRestartWorkout() {
            try {
                if (CurrentWorkout == null) {
                    _logger.LogInformation("ResumeOrRestartCurrentWorkoutInternal: There's no current workout so nothing will be resumed");
                    return;
                }

                // Captured here because CurrentWorkout is set to null before StartWorkoutInternal
                // runs.
                var appInfo = CurrentWorkout.AppInfo;
                if (CurrentWorkout?.AppInfo == null) {
                    _logger.LogError("ResumeOrRestartCurrentWorkoutInternal: app info on current workout is null!");
                    throw new Exception("CRITICAL: App info on workout to be resumed is null!");
                }

                if (String.IsNullOrWhiteSpace(CurrentWorkout?.AppInfo?.GameID)) {
                    _logger.LogError("ResumeOrRestartCurrentWorkoutInternal: gameid on current workout is empty!");
                    throw new Exception("CRITICAL: gameid on current workout is empty!");
                }

                // Everything already reached the server, so dropping the workout loses nothing.
                if (CurrentWorkout.IsAllSubmittedToServer) {
                    _logger.LogInformation("ResumeOrRestartCurrentWorkoutInternal: Workout is submitted to server already and is too old to resume.  Clearing the current workout");
                    CurrentWorkout = null;
                    _logger.LogInformation("ResumeOrRestartCurrentWorkoutInternal: re-starting workout");
                } else {
                    _logger.LogWarning("Workout is not entirely submitted to the server but it is too late to do so.  Splitting the workout and submitting the remainder");
                    // The split can return null, in which case nothing extra is submitted.
                    var splitWorkout = CurrentWorkout.CreateOfflineWorkoutFromUnsubmittedData();

                    if (splitWorkout != null) {
                        await SubmitWorkout(splitWorkout);
                        _logger.LogInformation("ResumeOrRestartCurrentWorkoutInternal: split offline workout submitted");
                    } else {
                        _logger.LogWarning("ResumeOrRestartCurrentWorkoutInternal: split offline workout was null, no split data will be submitted");
                    }

                    CurrentWorkout = null;
                    _logger.LogInformation("ResumeOrRestartCurrentWorkoutInternal: re-starting workout");
                }

                // StartWorkoutInternal throws if a workout exists, which is why both branches
                // above clear CurrentWorkout first.
                await StartWorkoutInternal(appInfo);
            } catch (Exception ex) {
                _logger.LogError(ex, "Error restarting current workout");
                CurrentWorkout = null;
                throw;
            }
        }


        /// <summary>
        /// Resets the tracker's counters, then either re-applies the game and bio data while the
        /// workout can still be updated, or submits and restarts it. Exceptions are logged and not
        /// rethrown, so UpdateWorkoutInternal carries on after calling this.
        /// </summary>
        private async Task ResumeOrRestartCurrentWorkoutInternal() {
            try {
                _logger.LogInformation("Resuming or restarting current workout...");
                if (CurrentWorkout == null) {
                    _logger.LogInformation("ResumeOrRestartCurrentWorkoutInternal: There's no current workout so nothing will be resumed");
                    return;
                }
                _logger.LogInformation("ResumeOrRestartCurrentWorkoutInternal: resetting tracker's cached data");
                _tracking.ResetTrackedData();

                if (CurrentWorkout.IsStillUpdatable) {
                    _logger.LogInformation("ResumeOrRestartCurrentWorkoutInternal: current workout is still updateable.  Updating game and bio data and sending a workout update.");
                    _tracking.UpdateGame(CurrentGameDocument);
                    _tracking.UpdateBioData(CurrentBioData);
                } else {
                    await SubmitAndRestartWorkout();
                }
            } catch (Exception ex) {
                _logger.LogError(ex, "Exception trying to resume or restart current workout!");
            }
        }

        /// <summary>
        /// Fills in a missing BioAdjust from the current bio data, or uses 1.0 when there is none,
        /// before finalizing. Errors are logged and rethrown to the caller.
        /// </summary>
        private async Task SubmitWorkout(Workout workout) {
            try {
                workout.UpdateWorkoutMetadataFromCalorieActivity();

                if (workout.BioAdjust == null) {
                    if (CurrentBioData != null) {
                        workout.BioAdjust = CurrentBioData.BioAdjust;
                    } else {
                        workout.BioAdjust = 1.0f;
                    }
                }

                await _data.FinalizeWorkout(workout);
            } catch (Exception ex) {
                _logger.LogError(ex, "Unexpected exception submitting workout");
                throw;
            }
        }

        /// <summary>
        /// Plugins see the workout before it ends. The timer is stopped, tracker data is dumped
        /// with the final flag, CurrentWorkout is cleared, and then the workout is submitted. If
        /// submission throws, CurrentWorkout is already null, the game is not reset to NoGame, and
        /// the error is only logged.
        /// </summary>
        private async Task EndWorkoutInternal() {
            try {
                var workout = CurrentWorkout;

                _logger.LogInformation("Ending workout");
                // Because of the catch below, this exception is only logged and never reaches
                // EndWorkout's caller.
                if (CurrentWorkout == null) {
                    _logger.LogError("End workout called but there is no active workout");
                    throw new InvalidOperationException("End workout cannot be called when there is no active workout");
                }

                await _pluginManager.BeforeWorkoutEnd(workout);

                StopUpdateTimer();

                _tracking.DumpToWorkout(workout, true);

                _logger.LogInformation("Setting workout to null");
                CurrentWorkout = null;

                await SubmitWorkout(workout);

                CurrentGameDocument = GameDocument.NoGame;
                _tracking.UpdateGame(CurrentGameDocument);
            } catch (Exception ex) {
                _logger.LogError(ex, "EndWorkout !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
            }
        }

        /// <summary>
        /// Metadata is cleared even when ending fails, since EndWorkoutInternal does not rethrow.
        /// </summary>
        public async Task EndWorkout() {
            await _workoutActionSemaphore.WaitAsync();
            try {
                await EndWorkoutInternal();
                SetWorkoutMetadata(null);
            } finally {
                _workoutActionSemaphore.Release();
            }
        }

        /// <summary>
        /// Fetches levels only while none are loaded. Once _currentLevels is set, calls return
        /// without going to the provider, whatever forceRefresh is.
        /// </summary>
        public async Task UpdateLevels(bool forceRefresh = false) {
            if (_currentLevels == null) {
                var levels = await _data.GetLevels(forceRefresh);
                _currentLevels = levels;
            }
        }

        /// <summary>
        /// CurrentWorkout may be null here when no workout is running.
        /// </summary>
        public async Task<DayWorkoutStats> GetTodayWorkoutStats() {
            return await _data.GetTodayWorkoutStats(CurrentWorkout);
        }

        /// <summary>
        /// Replaces the bio data whatever its Last_modified, unlike the websocket handler.
        /// </summary>
        public async Task RefreshBelroriaProfile(bool forceRefresh=false) {
            var bioData = await _data.GetBioData(forceRefresh);

            CurrentBioData = bioData;
            _tracking.UpdateBioData(CurrentBioData);
        }

        /// <summary>
        /// Order matters: validate, clear old metadata, load the game document and give it to the
        /// tracker, refresh the profile, build the workout, and register it with the provider. Then
        /// reset the tracker so only activity from now on counts, arm the timer, and notify plugins
        /// last. Exceptions are rethrown. A failure after the workout is built leaves
        /// CurrentWorkout set.
        /// </summary>
        private async Task StartWorkoutInternal(TrackedAppInfo appInfo, string overrideIdentifier = null) {
            try {
                _logger.LogInformation("Starting workout for gameID " + appInfo?.GameID);

                if (CurrentWorkout != null) {
                    throw new InvalidOperationException("Cannot start a new workout while a workout is in progress.");
                }

                if (appInfo == null) {
                    throw new InvalidOperationException("Cannot start a new workout with null appInfo");
                }

                if (String.IsNullOrWhiteSpace(appInfo.GameID)) {
                    throw new InvalidOperationException("Cannot start a new workout with empty GameID");
                }

                // Drops metadata left over from any earlier workout before the new one exists.
                SetWorkoutMetadata(null);

                _logger.LogInformation("Getting game doc...");
                var gameDoc = await _data.GetGameDocById(appInfo.GameID);
                CurrentGameDocument = gameDoc;

                _logger.LogInformation("Got game document, updating it in the tracker");
                _tracking.UpdateGame(CurrentGameDocument);

                _logger.LogInformation("Tracker updated, refreshing BELRORIA profile");
                await RefreshBelroriaProfile();

                _logger.LogInformation("Profile refreshed, setting new workout");
                // BioAdjust relies on RefreshBelroriaProfile having set CurrentBioData above.
                // Last_modified is in milliseconds and StartTime in seconds: 90,500 ms gives
                // StartTime 90.
                CurrentWorkout = new Workout {
                    BioAdjust = CurrentBioData.BioAdjust,
                    GameID = appInfo.GameID,
                    ClientVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    Identifier = overrideIdentifier ?? appInfo.ApplicationName,
                    Last_modified = DateUtils.SysMillis(),
                    BelroriaCoeff = CurrentGameDocument.YURcoeff,
                    StartTime = DateUtils.SysMillis() / 1000,
                    AppInfo = appInfo
                };

                _logger.LogInformation("Trying to start workout");
                // A false result does not abort: the workout continues locally as an offline
                // workout.
                if (!await _data.TryStartWorkout(CurrentWorkout)) {
                    _logger.LogWarning("Workout failed to start, it will be offline");
                } else {
                    _logger.LogInformation("Workout started for game ID " + CurrentWorkout.GameID);
                }

                _logger.LogInformation("Resetting calories");
                _tracking.ResetTrackedData();

                _logger.LogInformation("Starting update timer");
                // Has no effect while the service is stopped; Start arms the timer later if a
                // workout exists.
                StartUpdateTimer();

                await _pluginManager.AfterWorkoutStart(CurrentWorkout);
            } catch (Exception ex) {
                _logger.LogError(ex, "Exception starting workout!");
                throw;
            }
        }

        /// <summary>
        /// The GameID check runs before the semaphore is taken. A null appInfo throws
        /// NullReferenceException at this line.
        /// </summary>
        public async Task StartWorkout(TrackedAppInfo appInfo, string overrideIdentifier = null) {
            if (String.IsNullOrEmpty(appInfo.GameID)) {
                throw new Exception("GameID is null or empty, not starting workout.");
            }

            await _workoutActionSemaphore.WaitAsync();
            try {
                await StartWorkoutInternal(appInfo, overrideIdentifier);
            } finally {
                _workoutActionSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns true only when a cached workout is resumed as the current one. An existing
        /// workout blocks the reload unless it is under 10 seconds old and has the same GameID. For
        /// example, a workout with StartTime 1000 allows a reload at second 1008, but not at 1010.
        /// </summary>
        public async Task<bool> ReloadCachedWorkout() {
            await _workoutActionSemaphore.WaitAsync();
            try {
                var newWorkout = _data.CachedCurrentWorkout;
                if (newWorkout == null) {
                    _logger.LogInformation("ReloadCachedWorkout: There is no cached workout to be loaded");
                    return false;
                }

                if (CurrentWorkout != null) {
                    var isInvalid = true;

                    if (DateUtils.SysMillis() / 1000 - CurrentWorkout.StartTime < 10) {
                        _logger.LogInformation("Reloading cached... current workout is less than 10 seconds old");
                        if (CurrentWorkout.AppInfo?.GameID == newWorkout.AppInfo?.GameID) {
                            _logger.LogInformation("Cached workout has the same GameID as the new workout, it will be allowed to reload.");
                            isInvalid = false;
                        }
                    }

                    if (isInvalid) {
                        throw new Exception("CurrentWorkout is NOT null, cached workout will not be reloaded");
                    }
                }

                // The finally below resets tracker data on every path, including after a
                // successful resume, so the tracker starts from zero after the reload.
                try {
                    if (newWorkout.IsStillUpdatable) {
                        _logger.LogInformation("ReloadCachedWorkout: The loaded cached workout is still updatable, it will be resumed.");
                        CurrentWorkout = newWorkout;
                        _tracking.ResetTrackedData();
                        // Pushes the resumed workout once right away. This runs inside the held
                        // semaphore, which is why the Internal update is used.
                        await UpdateWorkoutInternal();
                        StartUpdateTimer();
                        return true;
                    } else if (newWorkout.IsAllSubmittedToServer) {
                        _logger.LogInformation("ReloadCachedWorkout: The loaded cached workout is not updatable, but all of its data has submitted to the server.  Discarding the cached workout.");
                    } else {
                        _logger.LogWarning("ReloadCachedWorkout: The loaded cached workout is not updatable and has information that hasn't been submitted to the server.  Splitting and submitting the activity.");
                        // Only the unsubmitted portion is split off and finalized as an offline
                        // workout.
                        var workoutToSubmit = newWorkout.CreateOfflineWorkoutFromUnsubmittedData();
                        await SubmitWorkout(workoutToSubmit);
                    }

                    // Reached whenever the cached workout was not resumed, so a stale cache is not
                    // reloaded again.
                    _data.ClearCurrentWorkout();
                    _logger.LogInformation("ReloadCachedWorkout: The loaded cached workout has been cleared.");
                    return false;
                } finally {
                    _tracking.ResetTrackedData();
                }
            } catch (Exception ex) {
               _logger.LogError(ex, "ReloadCachedWorkout Unexpected exception reloading cached workout");
                throw;
            } finally {
                // This outer finally releases the semaphore on early returns, resumes and thrown
                // exceptions alike.
                _workoutActionSemaphore.Release();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and blocks until UpdateWorkout finishes. UpdateWorkout
        /// re-arms the timer in its finally, which schedules the next tick.
        /// </summary>
        private void UpdateWorkoutTimer_Tick(object o) {
            try {
                UpdateWorkout().Wait();
            } catch (Exception ex) {
                _logger.LogError(ex, "Exception in timer updating workout info.");
            }
        }

        /// <summary>
        /// Does nothing without a workout. Otherwise it dumps tracker data into the workout and
        /// passes cacheOnly to the provider. An API error with code 409 forces a submit and
        /// restart, and any other API error goes through resume-or-restart. Exceptions of other
        /// types propagate to the caller.
        /// </summary>
        private async Task UpdateWorkoutInternal(bool cacheOnly = false) {
            if (CurrentWorkout == null) {
                return;
            }

            _tracking.DumpToWorkout(CurrentWorkout);
            try {
                await _data.TryUpdateWorkout(CurrentWorkout, cacheOnly);
            } catch (BelroriaApiException ex) {
                if (ex.HasCode && ex.Code == 409) {
                    _logger.LogError($"API exception (code {ex.Code}) trying to update the workout.  It will be forcably restarted.");
                    await SubmitAndRestartWorkout();
                } else {
                    _logger.LogError($"API exception (code {ex.Code}) trying to update the workout.  It will be checked and/or restarted if needed.");
                    await ResumeOrRestartCurrentWorkoutInternal();
                }
            }
        }

        /// <summary>
        /// IsRunning is cleared first, so a StartUpdateTimer call that runs after this will not
        /// re-arm the timer.
        /// </summary>
        public void Stop() {
            _logger.LogInformation("WorkoutService background uploader is stopping");
            IsRunning = false;
            StopUpdateTimer();
        }

        /// <summary>
        /// The timer is armed only when a workout already exists; otherwise StartWorkoutInternal or
        /// ReloadCachedWorkout arms it.
        /// </summary>
        public void Start() {
            _logger.LogInformation("WorkoutService background uploader is starting");

            IsRunning = true;

            if (CurrentWorkout != null) {
                StartUpdateTimer();
            }
        }

        /// <summary>
        /// Stops the timer so no tick overlaps the update, then re-arms it in finally even if the
        /// update failed or there is no workout. Exceptions are logged rather than rethrown, so the
        /// timer callback sees success.
        /// </summary>
        public async Task UpdateWorkout(bool cacheOnly = false) {
            await _workoutActionSemaphore.WaitAsync();
            try {
                StopUpdateTimer();
                await UpdateWorkoutInternal(cacheOnly);
            } catch (Exception ex) {
                _logger.LogError(ex, "Exception manually updating workout info.");
            } finally {
                StartUpdateTimer();
                _workoutActionSemaphore.Release();
            }
        }
    }
}
