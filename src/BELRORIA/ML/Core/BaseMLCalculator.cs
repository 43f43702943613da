/*
 * Turns a stream of per-frame headset and controller tracking samples into calorie, burn-rate,
 * heart-rate and squat figures. CalculateFromSample is the entry point: it fills in each device's
 * distance, velocity and acceleration against the previous sample, accumulates distances and
 * squats, then hands the frame to MapFloatsFromSample. That method pushes every frame into short
 * frame averagers and, when at least 1000 ms have passed since the last vector, rolls their
 * averages into the longer window averagers and asks the mapper for a feature vector. The
 * predictor turns that vector into a fraction of maximum heart rate, which (or a recent monitor
 * reading) drives the calorie formula. SetBioData supplies the body values everything scales by,
 * and the mutex guards the config, predictor, mapper and averagers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BELRORIA.Fit.Core;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;
using BELRORIA.ML.Core.GBM;
using BELRORIA.ML.Core.XGBoost.Util;

namespace BELRORIA.ML.Core
{
    /// <summary>
    /// This is the main ML Calculator. 
    /// This calulator was trained using data that was dumped directly from the game.
    /// It uses training data from raw frames per second of the game.
    /// It does not huerestic averaging like the other calculators.
    /// Instead, that process is done in the game itself.
    /// You must call Reset before starting a map.
    /// </summary>
    public class BaseMLCalculator : ICalculatorBase
    {
        /// <summary>
        /// May stay null; both log helpers use a null-conditional call, so messages are dropped
        /// until SetLogSink is called.
        /// </summary>
        private Action<BELRORIALogLevel, string, Exception> _logSink;
        private IPredictorProvider _predictorProvider;
        /// <summary>
        /// Heart rate actually used by the last prediction, either the model estimate or a monitor
        /// reading; compared against the new value to decide whether CalcHRChanged fires, and read
        /// by Metrics for the activity level.
        /// </summary>
        private float _calcSourceHR;
        protected IPredictor _predictor;
        /// <summary>
        /// Model estimate in beats per minute, _maxHeartRate times the first prediction output;
        /// forced to 0 when both controller frame averages are zero.
        /// </summary>
        protected float _estHeartRate;
        #region Squats
        private const int HEIGHT_AVERAGE_SAMPLES = 280;
        /// <summary>
        /// Compared directly with HMD Position.Y, so it is in the same units as positions (metres,
        /// per the cm conversion in GetSquats).
        /// </summary>
        private const float SQUAT_DEADZONE = 0.15f;
        private const double MOVEMENT_INACTIVITY_SECONDS = 15;

        #endregion
        #region Data From Game
        private float _rhr;
        private float _weightKG;
        private int _age;
        private float _heightCM;
        private int _sex; // 1 male, 0 female
        /// <summary>
        /// Null until the first sample; every distance and derivative is a difference against it.
        /// CalculateFromSample stores the first sample, and later ones are stored by the finally
        /// block of MapFloatsFromSample after velocities were filled in, so the next frame's
        /// acceleration uses derived rather than raw velocities.
        /// </summary>
        private TrackingSample? _lastSample;
        /// <summary>
        /// Timestamp (ms) of the last sample that produced a feature vector; it sets the 1000 ms
        /// cadence and the calorie duration.
        /// </summary>
        private double _lastReturnStamp;
        #endregion
        #region Burn Rate / Darkside VR Stuff
        /// <summary>
        /// Calories per minute above resting, never negative; exposed through Metrics as both
        /// BurnRate and CalMin.
        /// </summary>
        private float _burnRate;
        /// <summary>
        /// Converts the angle returned by ToAngleAxis from degrees to radians.
        /// </summary>
        private const float Deg2Rad = (float)(Math.PI / 180d);
        /// <summary>
        /// Distances summed over all samples since the last prediction; zeroed after each one and
        /// used to scale calories down when there is little movement.
        /// </summary>
        private float _hmdDistSinceLastCalc = 0.0f;
        private float _leftDistSinceLastCalc = 0.0f;
        private float _rightDistSinceLastCalc = 0.0f;

        #endregion

        private void LogInfo(string msg)
        {
            _logSink?.Invoke(BELRORIALogLevel.Information, msg, null);
        }

        private void LogError(Exception ex, string msg)
        {
            _logSink?.Invoke(BELRORIALogLevel.Error, msg, ex);
        }

        public void SetLogSink(Action<BELRORIALogLevel, string, Exception> sink)
        {
            _logSink = sink;
        }

        internal ModelConfig Config { get; set; }

        /// <summary>
        /// Serialises model loading with feature mapping so a reload never meets a half-built set
        /// of config, mapper and averagers.
        /// </summary>
        protected object _predictorMutex = new object();
        /// <summary>
        /// One averager list per device, each holding one averager per entry of Config.Windows in
        /// the same order; the mapper reads all of them.
        /// </summary>
        private Dictionary<DeviceType, List<SampleAverager>> _windowAveragers = new Dictionary<DeviceType, List<SampleAverager>>();
        /// <summary>
        /// Hold the most recent raw device samples (71 to start, resized when AdjustFrameWindows is
        /// on); their averages are what gets pushed into the window averagers once per vector.
        /// </summary>
        private SampleAverager _hmdFrameAverager = new SampleAverager(71);
        private SampleAverager _leftFrameAverager = new SampleAverager(71);
        private SampleAverager _rightFrameAverager = new SampleAverager(71);
        /// <summary>
        /// Default until SetBioData sets it to sqrt(height cm) × π, e.g. 180 cm gives 13.42 ×
        /// 3.1416 ≈ 42.2 cm of head drop per full squat.
        /// </summary>
        private float _squatThresholdCM = 30f;
        private IRollingAverager _heightAverager = new RollingAverager(HEIGHT_AVERAGE_SAMPLES);
        /// <summary>
        /// Used for heart-rate scaling until SetBioData computes a personal value.
        /// </summary>
        private float _maxHeartRate = 200.0f;
        /// <summary>
        /// Tracks the typical gap in ms between samples; only gaps under 60 ms are added. Reset
        /// replaces it with a RollingAverager(300, 14).
        /// </summary>
        private RollingAverager _sampleDelayAverager = new RollingAverager(1500, 67.0f);

        /// <summary>
        /// Loads the embedded model at construction, so a missing or unreadable resource throws
        /// from the constructor.
        /// </summary>
        public BaseMLCalculator(IPredictorProvider predictorProvider)
        {
            _predictorProvider = predictorProvider;
            LoadPredictor();
        }

        /// <summary>
        /// This is here to faciliate unit testing. We need to wait until the injected mapper is set before calling LoadPredictor.
        /// In production setting <paramref name="skipPredictorLoad"/> to false should happen automatically since the  
        /// default constructor above will be called & call LoadPredictor (in which case it will map the input data onto the model vector).
        /// </summary>
        /// <param name="predictorProvider"></param>
        /// <param name="skipPredictorLoad"></param>
        internal BaseMLCalculator(IPredictorProvider predictorProvider, bool skipPredictorLoad)
        {
            _predictorProvider = predictorProvider;
            if (!skipPredictorLoad)
            {
                LoadPredictor();
            }
        }

        /// <summary>
        /// Fires only when the heart rate used for a prediction differs from the previous one.
        /// </summary>
        public event EventHandler<float> CalcHRChanged;

        // This is for unit tests only
        internal BaseMLCalculator(ModelConfig config, IPredictorProvider predictorProvider)
        {
            // Takes a ready config and builds the mapper and averagers without reading the
            // resource; _predictor stays null, so a produced feature vector makes
            // CalculateFromSample log and return empty results.
            Config = config;
            _predictorProvider = predictorProvider;
            Mapper = new MLMapper(Config);
            MakeAveragers();
        }

        internal MLMapper Mapper { get; set; }

        /// <summary>
        /// Only the embedded resource is supported; any argument throws. Config, predictor, mapper
        /// and window averagers are replaced together under the mutex. Failures are logged at both
        /// levels and rethrown to the caller.
        /// </summary>
        internal virtual bool LoadPredictor(string modelName = null, string absolutePath = null)
        {
            if (modelName != null || absolutePath != null)
                throw new ArgumentException("Base ML Calculator only supports inbuilt model!");
            var resourceName = "BELRORIA.Core.ML.ML.model";
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    lock (_predictorMutex)
                    {
                        try
                        {
                            // Config and predictor are both read from the same stream, config
                            // first.
                            Config = ModelConfig.FromStream(stream);
                            _predictor = _predictorProvider.CreateFromRawModelStream(stream);
                            Mapper = new MLMapper(Config);
                            MakeAveragers();
                            LogInfo("ML model " + modelName + " loaded.");
                            return true;
                        }
                        catch (Exception ex)
                        {
                            LogError(ex, "ML Model " + modelName + " failed to load");
                            throw;
                        }
                        finally
                        {
                            // Runs whether loading succeeded or threw.
                            GC.Collect();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "Exception trying to read model from internal resource.");
                throw;
            }
        }

        /// <summary>
        /// Builds a new snapshot on each read; the activity level comes from the heart rate used,
        /// not the model estimate.
        /// </summary>
        public CalcMetrics Metrics => new CalcMetrics
        {
            BurnRate = _burnRate,
            CalMin = _burnRate,
            EstHeartRate = _estHeartRate,
            ActivityLevel = GetActivityLevel(_calcSourceHR)
        };

        /// <summary>
        /// Needs Config loaded. New lists are built for HMD and both controllers before the old
        /// ones are emptied, so the dictionary only briefly lacks entries during Clear and Add, all
        /// under the caller's context.
        /// </summary>
        protected void MakeAveragers()
        {
            var oldAveragers = _windowAveragers.Values.ToList();
            _windowAveragers.Clear();

            var windowDevices = new DeviceType[] { DeviceType.HMD, DeviceType.LeftController, DeviceType.RightController };
            foreach (var t in windowDevices)
            {
                _windowAveragers.Add(t, new List<SampleAverager>());
            }

            for (int l = 0; l < Config.Windows.Length; l++)
            {
                _windowAveragers[DeviceType.HMD].Add(PrefillAverager(Config.Windows[l]));
                _windowAveragers[DeviceType.LeftController].Add(PrefillAverager(Config.Windows[l]));
                _windowAveragers[DeviceType.RightController].Add(PrefillAverager(Config.Windows[l]));
            }
            // Old lists are emptied from the end, clearing each averager as it is removed.
            foreach (var oldAveragerList in oldAveragers)
            {
                while (oldAveragerList.Count > 0)
                {
                    oldAveragerList[oldAveragerList.Count - 1].Clear();
                    oldAveragerList.RemoveAt(oldAveragerList.Count - 1);
                }
            }
        }

        /// <summary>
        /// With PrefillWindows set, the averager starts full of count default (zero) device samples
        /// instead of empty.
        /// </summary>
        private SampleAverager PrefillAverager(int count)
        {
            var retVal = new SampleAverager(count);
            if (Config.PrefillWindows)
            {
                for (int i = 0; i < count; i++)
                {
                    retVal.Add(default(TrackingSample.DeviceSample));
                }
            }
            return retVal;
        }

        /// <summary>
        /// Max heart rate = 211.415 − 0.5·age − 0.05·(weight in lb) + 4.5 for sex 1. Example: 30
        /// years, 70 kg (154.3 lb), male gives 211.415 − 15 − 7.72 + 4.5 ≈ 193.2 bpm.
        /// </summary>
        public void SetBioData(float weightKG, int age, float heightCM, int sex, float rhr)
        {
            _weightKG = weightKG;
            _age = age;
            _heightCM = heightCM;
            _sex = sex;
            _rhr = rhr;
            _maxHeartRate = (float)(211.415 - 0.5 * age - 0.05 * ((weightKG * 2.20462)) + (sex == 1 ? 4.5 : 0));
            _squatThresholdCM = (float)(Math.Sqrt(heightCM) * Math.PI);
        }

        /// <summary>
        /// Call before each map and after Config is loaded, as MakeAveragers reads it. The distance
        /// accumulators, _estHeartRate and _calcSourceHR keep their values.
        /// </summary>
        public void Reset()
        {
            _heightAverager = new RollingAverager(HEIGHT_AVERAGE_SAMPLES);
            _sampleDelayAverager = new RollingAverager(300, 14);
            _hmdFrameAverager = new SampleAverager(71);
            _leftFrameAverager = new SampleAverager(71);
            _rightFrameAverager = new SampleAverager(71);
            _lastReturnStamp = 0;
            _lastSample = null;
            _burnRate = 0.0f;
            MakeAveragers();
        }

        /// <summary>
        /// TrackingSample is a value type, so the changed copy is returned. A device gets a new
        /// DistanceTravelled only when it is valid in both this and the previous sample; otherwise
        /// its incoming value stays.
        /// </summary>
        internal TrackingSample SetDistanceTravelled(TrackingSample sample)
        {
            var hmdValid = sample.HMD.IsValid();
            var leftValid = sample.LeftController.IsValid();
            var rightValid = sample.RightController.IsValid();

            if (_lastSample != null)
            {
                if (hmdValid && _lastSample.Value.HMD.IsValid())
                {
                    sample.HMD.DistanceTravelled = sample.HMD.Position.DistanceFrom(_lastSample.Value.HMD.Position);
                }

                if (leftValid && _lastSample.Value.LeftController.IsValid())
                {
                    sample.LeftController.DistanceTravelled = sample.LeftController.Position.DistanceFrom(_lastSample.Value.LeftController.Position);
                }

                if (rightValid && _lastSample.Value.RightController.IsValid())
                {
                    sample.RightController.DistanceTravelled = sample.RightController.Position.DistanceFrom(_lastSample.Value.RightController.Position);
                }
            }
            return sample;
        }

        /// <summary>
        /// Requires _lastSample. Timestamps are in ms, so dtS is seconds. Each quantity is derived
        /// by finite difference only when the config includes it and either UseManualCalc is set or
        /// the device reported zero; velocities come first because the accelerations below
        /// difference them against the previous sample's stored velocities.
        /// </summary>
        private TrackingSample.DeviceSample UpdateVelAndAccel(double timestamp, TrackingSample.DeviceSample devSample, DeviceType type)
        {
            TrackingSample.DeviceSample lastDevSample;
            switch (type)
            {
                case DeviceType.HMD:
                    lastDevSample = _lastSample.Value.HMD;
                    break;
                case DeviceType.LeftController:
                    lastDevSample = _lastSample.Value.LeftController;
                    break;
                case DeviceType.RightController:
                    lastDevSample = _lastSample.Value.RightController;
                    break;
                default:
                    throw new Exception("Unknown device sample type");
            }

            var dtS = (timestamp - _lastSample.Value.Timestamp) / 1000.0;
            // Angular velocity is also derived when only angular acceleration is requested and the
            // device reported neither.
            if (Config.IncludeAngularVelocity && (devSample.AngularVelocity.IsZero() || Config.UseManualCalc)
                || (Config.IncludeAngularAccel && (devSample.AngularAcceleration.IsZero() && devSample.AngularVelocity.IsZero() || Config.UseManualCalc)))
            {

                // deltaQ is the rotation from the last orientation to the current one; angle/dt
                // along its axis gives rad/s. Example: 9° in one 90 Hz frame gives 0.157 rad × 90
                // ≈ 14.1 rad/s.
                var deltaQ = devSample.Orientation.MultBy(lastDevSample.Orientation.Inverse());
                deltaQ.ToAngleAxis(out var angle, out var axis);
                var invTimeDelta = (float)(1d / dtS);
                var angVel = new Vector3
                {
                    X = invTimeDelta * angle * axis.X * Deg2Rad,
                    Y = invTimeDelta * angle * axis.Y * Deg2Rad,
                    Z = invTimeDelta * angle * axis.Z * Deg2Rad
                };

                devSample.AngularVelocity = angVel;
            }

            // Linear velocity likewise is also derived when only acceleration is requested and
            // neither was reported.
            if (Config.IncludeLinearVelocity && (devSample.LinearVelocity.IsZero() || Config.UseManualCalc)
                || (Config.IncludeLinearAccel && (devSample.LinearAcceleration.IsZero() && devSample.LinearVelocity.IsZero() || Config.UseManualCalc)))
            {
                var current = devSample.Position;
                var last = lastDevSample.Position;
                var velVec = new Vector3
                {
                    X = (float)((current.X - last.X) / dtS),
                    Y = (float)((current.Y - last.Y) / dtS),
                    Z = (float)((current.Z - last.Z) / dtS)
                };

                devSample.LinearVelocity = velVec;
            }

            if (Config.IncludeLinearAccel)
            {
                if (Config.UseManualCalc || devSample.LinearAcceleration.IsZero())
                {
                    var accVec = new Vector3
                    {
                        X = (float)((devSample.LinearVelocity.X - lastDevSample.LinearVelocity.X) / dtS),
                        Y = (float)((devSample.LinearVelocity.Y - lastDevSample.LinearVelocity.Y) / dtS),
                        Z = (float)((devSample.LinearVelocity.Z - lastDevSample.LinearVelocity.Z) / dtS)
                    };

                    devSample.LinearAcceleration = accVec;
                }
            }

            if (Config.IncludeAngularAccel)
            {
                if (Config.UseManualCalc || devSample.AngularAcceleration.IsZero())
                {
                    var angAccVec = new Vector3
                    {
                        X = (float)((devSample.AngularVelocity.X - lastDevSample.AngularVelocity.X) / dtS),
                        Y = (float)((devSample.AngularVelocity.Y - lastDevSample.AngularVelocity.Y) / dtS),
                        Z = (float)((devSample.AngularVelocity.Z - lastDevSample.AngularVelocity.Z) / dtS)
                    };

                    devSample.AngularAcceleration = angAccVec;
                }
            }

            return devSample;
        }

        /// <summary>
        /// Leaves the first sample unchanged, since there is nothing to difference against, and
        /// skips invalid devices.
        /// </summary>
        internal TrackingSample UpdateVelsAndAccels(TrackingSample sample)
        {
            if (_lastSample == null)
            {
                return sample;
            }

            if (sample.HMD.IsValid())
            {
                sample.HMD = UpdateVelAndAccel(sample.Timestamp, sample.HMD, DeviceType.HMD);
            }

            if (sample.RightController.IsValid())
            {
                sample.RightController = UpdateVelAndAccel(sample.Timestamp, sample.RightController, DeviceType.RightController);
            }

            if (sample.LeftController.IsValid())
            {
                sample.LeftController = UpdateVelAndAccel(sample.Timestamp, sample.LeftController, DeviceType.LeftController);
            }

            return sample;
        }

        /// <summary>
        /// Returns null when no vector is due: first sample, repeated timestamp, or under 1000 ms
        /// since the last vector. Every call still adds one frame per device (a default sample for
        /// invalid ones), and the finally block records the sample as _lastSample even on null or
        /// exceptions.
        /// </summary>
        internal float[] MapFloatsFromSample(TrackingSample sample)
        {
            lock (_predictorMutex)
            {
                var hmdValid = sample.HMD.IsValid();
                var leftValid = sample.LeftController.IsValid();
                var rightValid = sample.RightController.IsValid();

                if (hmdValid)
                    _hmdFrameAverager.Add(sample.HMD);
                else
                    _hmdFrameAverager.Add(default(TrackingSample.DeviceSample));
                if (leftValid)
                    _leftFrameAverager.Add(sample.LeftController);
                else
                    _leftFrameAverager.Add(default(TrackingSample.DeviceSample));
                if (rightValid)
                    _rightFrameAverager.Add(sample.RightController);
                else
                    _rightFrameAverager.Add(default(TrackingSample.DeviceSample));

                try
                {
                    // The first sample starts the 1000 ms clock.
                    if (_lastSample == null)
                    {
                        _lastReturnStamp = sample.Timestamp;
                        return null;
                    }

                    if (sample.Timestamp == _lastSample.Value.Timestamp)
                    {
                        return null;
                    }

                    var diff = (float) (sample.Timestamp - _lastSample.Value.Timestamp);
                    // Only gaps under 60 ms count toward the frame delay, so pauses don't inflate
                    // it.
                    if (diff < 60.0)
                    {
                        _sampleDelayAverager.Add(diff);
                    }

                    // After a gap over 10 s, default frames are added every delay ms across the
                    // gap, and each 1000 ms of filled time rolls the windows once, capped at one
                    // second per frame-delay slot for as many seconds as the last window holds.
                    // Example: delay 11.1 ms and a last window of 60 gives 90.09 × 60 = 5405
                    // frames; a roll happens every 91 frames, so about 59 rolls.
                    if (Config.AdjustPauseData && diff > 10000f)
                    {
                        var delay = _sampleDelayAverager.Average;
                        float insertTimeAcc = 0;
                        int totalInserted = 0;

                        int maxTotalInserted =
                            (int)(1000 / delay * _windowAveragers[DeviceType.HMD][Config.Windows.Length - 1].SampleCount);
                        LogInfo($"Last sample was too long ago, inserting empty frames to a max of {maxTotalInserted}");

                        int numRolls = 0;
                        for (float dt = 0.0f; dt < diff; dt += delay)
                        {
                            if (totalInserted >= maxTotalInserted)
                                break;

                            _leftFrameAverager.Add(default(TrackingSample.DeviceSample));
                            _hmdFrameAverager.Add(default(TrackingSample.DeviceSample));
                            _rightFrameAverager.Add(default(TrackingSample.DeviceSample));


                            //  inject proper quantity averages
                            totalInserted++;
                            insertTimeAcc += delay;
                            if (insertTimeAcc >= 1000.0)
                            {
                                numRolls++;
                                foreach (var window in _windowAveragers[DeviceType.HMD])
                                {
                                    window.Add(_hmdFrameAverager.Average);
                                }

                                foreach (var window in _windowAveragers[DeviceType.LeftController])
                                {
                                    window.Add(_leftFrameAverager.Average);
                                }

                                foreach (var window in _windowAveragers[DeviceType.RightController])
                                {
                                    window.Add(_rightFrameAverager.Average);
                                }




                                insertTimeAcc = 0;
                            }
                        }

                        LogInfo($"Inserted {totalInserted} empty frames and rolled windows {numRolls} seconds");

                    }

                    // Vectors are produced at most once per 1000 ms of sample time.
                    if ((sample.Timestamp - _lastReturnStamp) < 1000)
                    {
                        return null;
                    }

                    // Resizes the frame averagers to about one second of frames: ceil(1000 /
                    // average delay), at least 5, only when the current count is 4 or more below
                    // or 2 or more above. Example: 11.1 ms gives 91; from 71 the delta is −20, so
                    // it resizes. At 13.9 ms the target is 72, delta −1, so 71 stays.
                    if (Config.AdjustFrameWindows)
                    {
                        var targetSampleCount = (int)Math.Ceiling(1000 / _sampleDelayAverager.Average);
                        var sampleCountDelta = _hmdFrameAverager.SampleCount - targetSampleCount;
                        if (sampleCountDelta <= -4 || sampleCountDelta >= 2)
                        {
                            if (targetSampleCount < 5)
                            {
                                targetSampleCount = 5;
                            }

                            LogInfo("Adjusting frame averager count from " + _hmdFrameAverager.SampleCount + " to " + targetSampleCount);
                            _hmdFrameAverager.SetSampleCount(targetSampleCount);
                            _leftFrameAverager.SetSampleCount(targetSampleCount);
                            _rightFrameAverager.SetSampleCount(targetSampleCount);
                        }
                    }

                    // Windows roll once per produced vector, each taking the current one-second
                    // frame averages.
                    foreach (var window in _windowAveragers[DeviceType.HMD])
                    {

                        window.Add(_hmdFrameAverager.Average);
                    }
                    foreach (var window in _windowAveragers[DeviceType.LeftController])
                    {
                        window.Add(_leftFrameAverager.Average);
                    }
                    foreach (var window in _windowAveragers[DeviceType.RightController])
                    {
                        window.Add(_rightFrameAverager.Average);
                    }

                    // The fourth argument is BMI: 70 kg at 175 cm gives 70 / 1.75² ≈ 22.9.
                    var returnVal = Mapper.MapAllSamples(_heightCM, _weightKG, _sex, (float)(_weightKG / (Math.Pow(_heightCM / 100, 2))), _hmdFrameAverager.Average, _leftFrameAverager.Average, _rightFrameAverager.Average, _windowAveragers);
                    _lastReturnStamp = sample.Timestamp;
                    return returnVal;
                }
                catch (Exception ex)
                {
                    LogError(ex, "Exception calculating calories");
                    throw;
                }
                finally
                {
                    _lastSample = sample;
                }
            }
        }

        /// <summary>
        /// Returns a fraction of one squat for this frame: the HMD's downward move in cm divided by
        /// the squat threshold, counted only while the head is more than the deadzone below the
        /// running height average. Example: a 2 cm drop with a 42.2 cm threshold adds about 0.047.
        /// </summary>
        private float GetSquats(TrackingSample sample)
        {
            if (sample.HMD.IsValid())
            {
                if (_lastSample != null ? _lastSample.Value.HMD.IsValid() : false)
                {
                    var currentSample = sample.HMD;
                    var lastSample = _lastSample.Value.HMD;
                    // Samples above the current average are passed to Add with 3 rather than 1 as
                    // the second argument.
                    if (currentSample.Position.Y > _heightAverager.Average)
                    {
                        _heightAverager.Add(currentSample.Position.Y, 3);
                    }
                    else
                    {
                        _heightAverager.Add(currentSample.Position.Y, 1);
                    }

                    if (currentSample.Position.Y - _heightAverager.Average < -SQUAT_DEADZONE &&
                        _squatThresholdCM > 0.0f)
                    {
                        var diff = currentSample.Position.Y - lastSample.Position.Y;
                        if (diff < 0)
                        {
                            diff *= 100; // convert m to cm
                            diff = Math.Abs(diff);
                            return diff / _squatThresholdCM;
                        }
                    }
                }
            }

            return 0.0f;
        }

        /// <summary>
        /// Returns no monitor reading here; subclasses override it to let a live heart-rate reading
        /// replace the estimate.
        /// </summary>
        protected virtual HrmResult GetHRM()
        {
            return null;
        }

        /// <summary>
        /// The first sample is only stored. Later samples always report distances and squats;
        /// calories, heart rate and burn rate change only when a feature vector is produced. Any
        /// exception is logged and an empty result returned.
        /// </summary>
        public CalcResults CalculateFromSample(TrackingSample input)
        {
            try
            {
                var results = new CalcResults();
                if (_lastSample == null)
                {
                    _lastSample = input;
                    _lastReturnStamp = input.Timestamp;
                    return results;
                }

                var sample = SetDistanceTravelled(input);
                sample = UpdateVelsAndAccels(sample);

                // Update distances
                bool hmdValid = false, leftValid = false, rightValid = false;
                if (sample.HMD.IsValid())
                {
                    hmdValid = true;
                    _hmdDistSinceLastCalc += sample.HMD.DistanceTravelled;
                }

                if (sample.LeftController.IsValid())
                {
                    leftValid = true;
                    _leftDistSinceLastCalc += sample.LeftController.DistanceTravelled;

                }

                if (sample.RightController.IsValid())
                {
                    rightValid = true;
                    _rightDistSinceLastCalc += sample.RightController.DistanceTravelled;
                }

                results.Squats = GetSquats(sample);
                if (hmdValid)
                    results.HmdDistanceTravelled = sample.HMD.DistanceTravelled;
                if (leftValid)
                    results.LeftDistanceTravelled = sample.LeftController.DistanceTravelled;
                if (rightValid)
                    results.RightDistanceTravelled = sample.RightController.DistanceTravelled;


                // A repeated timestamp returns distances only and leaves _lastSample unchanged.
                if (sample.Timestamp == _lastSample.Value.Timestamp)
                {
                    return results;
                }

                // Saved before MapFloatsFromSample overwrites it, so the duration measures time
                // since the previous vector.
                var lastReturnStamp = _lastReturnStamp;
                var floatsFromSample = MapFloatsFromSample(sample);
                if (floatsFromSample == null)
                {
                    return results;
                }

                if (_predictor == null)
                    throw new Exception("Predictor is null!");

                var floatsPred = _predictor.Predict(floatsFromSample);

                // The first output is a fraction of max heart rate, e.g. 0.65 × 193.2 ≈ 125.6 bpm.
                _estHeartRate = _maxHeartRate * floatsPred[0];
                var usedHr = _estHeartRate;
                var hrm = GetHRM();
                if (hrm != null)
                {
                    // A monitor reading replaces the estimate only if under 13 s old by local
                    // clock and above 30 bpm.
                    if (((DateTime.Now - hrm.Timestamp).TotalMilliseconds < 13000) && hrm.HeartRate > 30.0f)
                    {
                        usedHr = hrm.HeartRate;
                    }
                }

                var hasHRChanged = _calcSourceHR != usedHr;
                _calcSourceHR = usedHr;
                if (hasHRChanged)
                    CalcHRChanged?.Invoke(this, _calcSourceHR);

                // Caps the billed time at 1.1 s, so a long gap such as a pause is not charged as
                // activity.
                float durationSecs = (float)(sample.Timestamp - lastReturnStamp) / 1000.0f;
                if (durationSecs > 1.1)
                {
                    durationSecs = 1.1f;
                }

                float calsForHr = MLCommon.HRToCals(_weightKG, _age, _sex, usedHr, durationSecs);
                float calsForRest = MLCommon.HRToCals(_weightKG, _age, _sex, _rhr, durationSecs);

                // CalMin
                float calsMinRest = MLCommon.HRToCals(_weightKG, _age, _sex, _rhr, 60);
                float calsMinExercise = MLCommon.HRToCals(_weightKG, _age, _sex, usedHr, 60);


                // Burn rate is the exercise minus resting rate per minute, floored at 0.
                if (calsMinExercise - calsMinRest < 0)
                    _burnRate = 0;
                else
                    _burnRate = calsMinExercise - calsMinRest;

                // Under 60% of max heart rate with each device moving less than DistanceThreshold,
                // calories and burn rate are scaled by the mean distance. Example: 0.1, 0.05 and
                // 0.06 give 0.07, so 7% remains.
                if (usedHr / this._maxHeartRate < 0.6f && _hmdDistSinceLastCalc < this.Config.DistanceThreshold && _leftDistSinceLastCalc < this.Config.DistanceThreshold && _rightDistSinceLastCalc < this.Config.DistanceThreshold)
                {
                    calsForHr *= (_hmdDistSinceLastCalc + _leftDistSinceLastCalc + _rightDistSinceLastCalc) / 3;
                    _burnRate *= (_hmdDistSinceLastCalc + _leftDistSinceLastCalc + _rightDistSinceLastCalc) / 3;
                }
                _hmdDistSinceLastCalc = 0;
                _leftDistSinceLastCalc = 0;
                _rightDistSinceLastCalc = 0;


                if (calsForHr < 0)
                    calsForHr = 0.0f;
                results.Calories = calsForHr;

                // When both controller frame averages are zero, all outputs are zeroed, including
                // the heart rate used, which Metrics then reports as Inactive.
                if (_leftFrameAverager.Average.IsZero() && _rightFrameAverager.Average.IsZero())
                {
                    _estHeartRate = 0;
                    _burnRate = 0;
                    results.Calories = 0;
                    _calcSourceHR = 0;
                    return results;
                }

                return results;

            }
            catch (Exception ex)
            {
                LogError(ex, "Unhandled exception in ML calculate");
                return new CalcResults();
            }
        }

        /// <summary>
        /// Bands by fraction of max heart rate: under 0.6 Inactive, up to 0.7 Light, 0.8 Moderate,
        /// 0.9 Intense, above that Vigorous. Example: 125.6 / 193.2 ≈ 0.65 gives Light.
        /// </summary>
        private ActivityLevel GetActivityLevel(float heartRate)
        {
            var hrRatio = heartRate / _maxHeartRate; //Current heart rate divided by max heart rate
            if (hrRatio < 0.6)
                return ActivityLevel.Inactive;
            else if (hrRatio <= 0.7)
                return ActivityLevel.Light;
            else if (hrRatio <= 0.8)
                return ActivityLevel.Moderate;
            else if (hrRatio <= 0.9)
                return ActivityLevel.Intense;
            else
                return ActivityLevel.Vigorous;
        }
    }
}
