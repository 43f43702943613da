/*
 * Samples the current tracking provider on a timer and feeds each sample to the calculation
 * service. It adds the resulting calories, squats and per-device distances to counters, which are
 * rolled up into CalorieActivity records about every ten seconds. Calculated heart-rate values
 * pushed by the calculation service are buffered by millisecond and attached to the activity whose
 * time window covers them. StartTracking needs a provider set through SetTrackingProvider first;
 * swapping providers while sampling stops the old one and starts the new one. DumpToWorkout and
 * ResetTrackedData drain the activity list under the same lock the sampler takes when it rolls up.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.Services
{
    public class TrackingManager : ITrackingManager
    {
        public event EventHandler<Exception> TrackingSystemFailedInit;
        /// <summary>
        /// Serialises SetTrackingProvider calls only; other members read _trackingProvider without
        /// taking this lock.
        /// </summary>
        object _providerMutex = new object();
        /// <summary>
        /// Heart-rate monitor readings older than 13 s are left out of an activity and recorded as
        /// the default 0.
        /// </summary>
        public const int MAX_HRM_AGE_MS = 13000;

        /// <summary>
        /// Rolled-up activities waiting to be dumped into a workout. This list is also the lock
        /// object: every caller of RecordCalorieActivity holds it.
        /// </summary>
        List<CalorieActivity> _activity = new List<CalorieActivity>();

        // All of these hr counter values are in ms
        private const int ACTIVITY_LENGTH_MS = 10000;
        /// <summary>
        /// With 10 s activities, ceiling(30000 / 10000) = 3 sets the trim threshold in
        /// RecordCalorieActivity.
        /// </summary>
        private const int MAX_TRACKING_CACHE_DURATION_MS = 30000;

        /// <summary>
        /// Calculated heart rate keyed by system milliseconds; if two values arrive in the same
        /// millisecond, only the first is kept.
        /// </summary>
        Dictionary<long, float> _hrSampleCounter = new Dictionary<long, float>();
        /// <summary>
        /// The last heart rate placed in the previous activity; it seeds the next activity's
        /// CalcHRDetails at that activity's start timestamp.
        /// </summary>
        float _lastRecordedHR;

        ITrackingProvider _trackingProvider;
        IExternalDeviceProvider _hrm;
        ICalculationService _calcService;
        ILogger _logger;
        ITimer _sampleTimer;

        /// <summary>
        /// Running totals since _lastActivityRollup, zeroed each time RecordCalorieActivity records
        /// an activity.
        /// </summary>
        float _leftDistActivityCounter;
        float _rightDistActivityCounter;
        float _hmdDistActivityCounter;
        float _calorieActivityCounter;
        float _squatsActivityCounter;
        DateTimeOffset _lastActivityRollup;
        bool _isStarted = false;

        public TrackingManager(ILogger<TrackingManager> logger, ICalculationService calcService, IExternalDeviceProvider hrm)
        {
            _logger = logger;
            _calcService = calcService;
            _hrm = hrm;
            _logger.LogInformation("SteamTrackingProvider was constructed");
            _calcService.CalcHRChanged += _calcService_CalcHRChanged;

        }

        /// <summary>
        /// Locking _hrSampleCounter keeps this insert consistent with the copy-and-remove pass in
        /// RecordCalorieActivity.
        /// </summary>
        private async void _calcService_CalcHRChanged(object sender, float e)
        {
            lock (_hrSampleCounter)
            {
                var now = DateUtils.SysMillis();
                if (!_hrSampleCounter.ContainsKey(now))
                {
                    _hrSampleCounter.Add(now, e);
                }
            }
        }

        public string WorkoutMetadata { get; private set; }
        /// <summary>
        /// Rolls up the current counters before changing the tag, so the activity that ends now
        /// keeps the old metadata and the next one starts from zero under the new tag.
        /// </summary>
        public void SetWorkoutMetadata(string metadata)
        {
            _logger.LogInformation("Set workout metadata to " + metadata);
            lock (_activity)
            {
                //we want to reset the active calorie timer since it's a fresh activity
                RecordCalorieActivity();
                WorkoutMetadata = metadata;
            }
        }

        public VRSystemType SystemType
        {
            get
            {
                // Reports Unknown until a provider has been set.
                if (_trackingProvider == null) return VRSystemType.Unknown;
                else return _trackingProvider.SystemType;
            }
        }

        public CalcMetrics CalculationMetrics { get => _calcService.Metrics; }

        public void SetTrackingProvider(ITrackingProvider trackingProvider)
        {
            lock (_providerMutex)
            {
                try
                {
                    // A different provider is stopped first. Passing the same instance again skips
                    // this step; if the sampler is running, StartTracking is then called on it
                    // again.
                    if (_trackingProvider != null && _trackingProvider != trackingProvider)
                    {
                        _logger.LogInformation("Tracking provider has changed, stopping previous provider");
                        _trackingProvider.StopTracking();
                        _trackingProvider = null;
                    }
                    _trackingProvider = trackingProvider;
                    // Starts the new provider only when the sampler is already running; otherwise
                    // StartTracking starts it later.
                    if (IsTrackerRunning)
                    {
                        try
                        {
                            _trackingProvider.StartTracking();
                        }
                        catch (Exception e)
                        {
                            // A start failure stops the sampler and raises
                            // TrackingSystemFailedInit but is not rethrown. _trackingProvider
                            // stays set to the provider that failed.
                            _logger.LogError(e, "Tracking provider failed to start tracking.  Stopping tracking.");
                            Stop();
                            TrackingSystemFailedInit?.Invoke(this, e);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Reached when stopping the old provider throws; the field then still holds
                    // the old provider.
                    _logger.LogError(e, "Exception setting tracking provider.  Stopping tracking.");
                    if (IsTrackerRunning)
                    {
                        Stop();
                    }
                }
            }
        }

        public event EventHandler<TrackingSample> TrackingSampled;
        public event EventHandler<BioData> BioDataChanged;
        public event EventHandler<GameDocument> GameDocumentChanged;

        /// <summary>
        /// Resets the rollup start so the first activity is measured from now. The SpinTimer is
        /// created on the first start only and reused afterwards.
        /// </summary>
        private void Start()
        {
            _lastActivityRollup = DateTimeOffset.UtcNow;
            if (_sampleTimer == null)
            {
                _sampleTimer = new SpinTimer(() => SampleTimer_Tick(), 14);
                _sampleTimer.Start();
            }
            else
            {
                _sampleTimer.Start();
            }
        }

        /// <summary>
        /// Stops only the sampler; stopping the provider is left to StopTracking.
        /// </summary>
        private void Stop()
        {
            _logger.LogInformation("BELRORIA tracking is stopping...");
            if (_sampleTimer != null)
            {
                _sampleTimer.Stop();
            }
        }
        /// <summary>
        /// With no provider, returns TrackingSample.Create(true) instead of null.
        /// </summary>
        public TrackingSample GetTrackingSample()
        {
            if(_trackingProvider == null)
            {
                return TrackingSample.Create(true);
            }
            return _trackingProvider.GetSample();
        }

        private void SampleTimer_Tick()
        {
            try
            {
                // When the provider is missing or not tracking, the tick logs an error and
                // calculates from TrackingSample.Create(true) instead of skipping.
                TrackingSample s = TrackingSample.Create(true);
                if (_trackingProvider != null && _trackingProvider.IsTracking)
                {
                    s = _trackingProvider.GetSample();
                }
                else
                {
                    _logger.LogError("Tracking provider is null in sampler!");
                }
                var r = _calcService.CalculateFromSample(s);

                var calories = r.Calories;
                
                _calorieActivityCounter += calories;
                _leftDistActivityCounter += r.LeftDistanceTravelled;
                _rightDistActivityCounter += r.RightDistanceTravelled;
                _hmdDistActivityCounter += r.HmdDistanceTravelled;
                _squatsActivityCounter += r.Squats;

                // The deltas from this tick are already in the counters, so they go into the
                // activity being closed.
                if ((DateTimeOffset.UtcNow - _lastActivityRollup).TotalMilliseconds >= ACTIVITY_LENGTH_MS)
                {
                    lock (_activity)
                    {
                        RecordCalorieActivity();
                    }
                }

                // Listeners get the sample after any rollup. Exceptions in the tick are logged and
                // do not leave this method.
                TrackingSampled?.Invoke(this, s);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception in sampler");
            }
        }
        /// <summary>
        /// Closes the window that started at _lastActivityRollup, appends it to _activity and
        /// zeroes the counters; callers must hold the _activity lock.
        /// </summary>
        private void RecordCalorieActivity()
        {
            var duration = DateTimeOffset.UtcNow - _lastActivityRollup;
            var durationInMs = (long)duration.TotalMilliseconds;
            float? lhr = null;
            // The monitor's heart rate is used only if its timestamp is within 13 s of the local
            // clock.
            var hr = _hrm.LastHeartRateSample;
            if (hr != null)
            {
                duration = DateTime.Now - hr.Timestamp;
                if (duration.TotalMilliseconds < MAX_HRM_AGE_MS)
                {
                    lhr = hr.HeartRate;
                }
            }
            var metrics = _calcService.Metrics;
            //we don't want to keep more activities than the tracking cache covers
            if (_activity.Count > Math.Ceiling((double)MAX_TRACKING_CACHE_DURATION_MS / ACTIVITY_LENGTH_MS))
            {
                _activity.RemoveAt(0);
            }

            var act = new CalorieActivity();
            // A window longer than 30 s is scaled down to one 10 s activity. For example, 45
            // calories over 45,000 ms become 45 / 45000 * 10000 = 10, with Duration 10,000 and the
            // real start as Timestamp.
            if (durationInMs > MAX_TRACKING_CACHE_DURATION_MS)
            {
                _logger.LogWarning("Activity duration is longer than max tracking manager cache!  Values will be averaged.");
                act.HeartRate = lhr.GetValueOrDefault();
                act.Squats = _squatsActivityCounter / durationInMs * ACTIVITY_LENGTH_MS;
                act.Calories = _calorieActivityCounter / durationInMs * ACTIVITY_LENGTH_MS;
                act.Duration = ACTIVITY_LENGTH_MS;
                act.Timestamp = _lastActivityRollup.ToUnixTimeMilliseconds();
                act.BurnRate = metrics.BurnRate;
                act.EstHeartRate = metrics.EstHeartRate;
                act.LeftDistanceTravelled = _leftDistActivityCounter / durationInMs * ACTIVITY_LENGTH_MS;
                act.RightDistanceTravelled = _rightDistActivityCounter / durationInMs * ACTIVITY_LENGTH_MS;
                act.HmdDistanceTravelled = _hmdDistActivityCounter / durationInMs * ACTIVITY_LENGTH_MS;
                act.Tag = WorkoutMetadata;
            }
            else
            {
                // A normal window keeps the raw totals and its real duration.
                act.HeartRate = lhr.GetValueOrDefault();
                act.Squats = _squatsActivityCounter;
                act.Calories = _calorieActivityCounter;
                act.Duration = durationInMs;
                act.Timestamp = _lastActivityRollup.ToUnixTimeMilliseconds();
                act.BurnRate = metrics.BurnRate;
                act.EstHeartRate = metrics.EstHeartRate;
                act.LeftDistanceTravelled = _leftDistActivityCounter;
                act.RightDistanceTravelled = _rightDistActivityCounter;
                act.HmdDistanceTravelled = _hmdDistActivityCounter;
                act.Tag = WorkoutMetadata;
            }

            // Stays 0 if no buffered sample falls in the window, so the next activity is seeded
            // with 0.
            float lastHRForIteration = 0;
            //populate the calorie activity
            act.CalcHRDetails.Add(act.Timestamp, _lastRecordedHR);

            //copy out the hrsamples
            lock (_hrSampleCounter)
            {
                // The keys are copied and sorted before the loop, so removing from the dictionary
                // inside it is allowed and break stops at the first key past the window. For
                // window 1000 to 11000 with keys 900, 5000 and 12000: 900 is dropped, 5000 is
                // copied and dropped, and 12000 is kept for the next activity.
                var keys = _hrSampleCounter.Keys.ToList().OrderBy(x => x);
                long actStart = act.Timestamp;
                // actEnd uses act.Duration, so a scaled window covers only its first 10,000 ms;
                // later samples stay buffered.
                long actEnd = act.Timestamp + act.Duration;
                foreach (var k in keys)
                {
                    if(k > actEnd)
                    {
                        break;
                    }
                    else if(k >= actStart)
                    {
                        act.CalcHRDetails[k] = _hrSampleCounter[k];                        
                        lastHRForIteration = _hrSampleCounter[k];
                    }
                    //remove so we save on memory, keys *should* be ordered
                    _hrSampleCounter.Remove(k);
                }
            }
            _lastRecordedHR = lastHRForIteration;

            _activity.Add(act);
            _calorieActivityCounter = 0;
            _hmdDistActivityCounter = 0;
            _leftDistActivityCounter = 0;
            _rightDistActivityCounter = 0;
            _squatsActivityCounter = 0;
            // The next window starts now, after the counters are cleared.
            _lastActivityRollup = DateTimeOffset.UtcNow;
        }

        // check to see if sample timer is not null and is running
        public bool IsTrackerRunning => _sampleTimer != null && _sampleTimer.IsRunning;

        /// <summary>
        /// Throws if no provider is set. Starts the provider only if it is not already tracking,
        /// and starts the sampler only after that succeeds.
        /// </summary>
        public void StartTracking()
        {
            if (_trackingProvider == null)
            {
                throw new InvalidOperationException("Tracking Provider must be set before starting tracking.");
            }
            try
            {
                if (!_trackingProvider.IsTracking)
                {
                    try
                    {
                        _trackingProvider.StartTracking();
                    }
                    catch (Exception e)
                    {
                        // On failure the sampler is stopped, TrackingSystemFailedInit is raised
                        // and the exception is rethrown. The outer catch logs it a second time and
                        // rethrows again, so Start is never reached.
                        _logger.LogError(e, "Tracking provider failed to start tracking.  Stopping tracking.");
                        Stop();
                        TrackingSystemFailedInit?.Invoke(this, e);
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Exception trying to start tracking on tracking provider!");
                throw;
            }
            Start();
        }

        public void StopTracking()
        {
            // Stops the sampler before the provider; the provider is stopped only if it reports
            // IsTracking.
            Stop();
            if (_trackingProvider != null && _trackingProvider.IsTracking)
            {
                _trackingProvider.StopTracking();
            }
        }


        #region IStateEventSink
        public void UpdateBioData(BioData bioData)
        {
            // The calculation service gets the new bio data before listeners are told.
            _calcService.SetBioData(bioData);
            BioDataChanged?.Invoke(this, bioData);
        }
        public void UpdateGame(GameDocument doc)
        {
            _calcService.SetGameDocument(doc);
            GameDocumentChanged?.Invoke(this, doc);
        }
        #endregion


        #region ITrackingDataSink

        public void ResetTrackedData()
        {
            // Records the pending counters as a final activity before clearing, so the next window
            // starts from now with zeroed counters.
            lock (_activity)
            {
                RecordCalorieActivity(); //record them before clearing to close the gap
                _activity.Clear();
            }
        }
        public void DumpToWorkout(Workout workout, bool workoutEnding)
        {
            // EndTime is in seconds: system milliseconds divided by 1000.
            workout.EndTime = DateUtils.SysMillis() / 1000;
            List<CalorieActivity> acts = new List<CalorieActivity>();

            float rollingCalories = 0;
            float rollingSquats = 0;
            lock (_activity)
            {
                // When the workout ends, the open counters become one last activity. Otherwise
                // they stay in place; if the sampler is running, their current calories and squats
                // are added straight to the workout totals without being zeroed.
                if (workoutEnding)
                {
                    //add any calories from the last calc to the _activities one last time to complete the full workout
                    RecordCalorieActivity();
                }
                else
                {
                    if (IsTrackerRunning)
                    {
                        rollingCalories = _calorieActivityCounter;
                        rollingSquats = _squatsActivityCounter;
                    }
                }

                // Copied and cleared under the lock, so each recorded activity is handed to only
                // one dump.
                acts = new List<CalorieActivity>(_activity);

                _activity.Clear();
            }
            // The workout is updated outside the lock, using the copied list.
            workout.AddCalorieActivity(acts);
            workout.Calories += rollingCalories;
            workout.Squats += rollingSquats;
        }
        #endregion
    }
}
