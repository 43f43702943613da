/*
 * Feeds the calorie calculator (the inactivity filter wrapped around MLCalculationService)
 * synthetic headset and controller samples 14 ms apart, then checks the burn and the estimated
 * heart rate it reports. Run stamps each sample from the shared clock _now, so successive calls
 * form one unbroken timeline unless a test moves the clock itself. xUnit builds a new instance for
 * each test, so every test starts at 1000 ms with fresh services and its own temp folder, which
 * Dispose removes.
 */
using System;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Services;
using BELRORIA.Fit.ML;
using BELRORIA.ML.Core;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace BELRORIA.Tests
{
    /// <summary>
    /// The in-game calculator as DI builds it: the inactivity filter around MLCalculationService
    /// with the shipped model, fed 14 ms samples.
    /// </summary>
    public class CalorieCalculationTests : IDisposable
    {
        private readonly TempPaths _paths = new TempPaths();
        private readonly MLCalculationService _ml;
        private readonly CalculationInactivityFilter _calculator;
        /// <summary>
        /// Starts at 1000 and only moves forward: Run adds 14 per sample, and the pause test adds
        /// 15000 to leave a gap with no samples.
        /// </summary>
        private double _now = 1000;

        public CalorieCalculationTests()
        {
            // TempPaths only joins paths and creates no folders, so the temp folder is made here
            // before the service is given _paths.
            System.IO.Directory.CreateDirectory(_paths.GetTempPath());
            _ml = new MLCalculationService(NullLogger<MLCalculationService>.Instance, null, _paths, null, null, new ManagedPredictorProvider(), new NoHeartRateMonitor());
            _ml.SkipModelLoad = true;
            _calculator = new CalculationInactivityFilter(NullLogger<CalculationInactivityFilter>.Instance, _ml);
            _calculator.SetBioData(BioData.Stub);
        }

        public void Dispose() => _paths.Dispose();

        private class NoHeartRateMonitor : IExternalDeviceProvider
        {
            /// <summary>
            /// Subscribers are ignored and no sample is ever available, so no measured heart rate
            /// is ever supplied.
            /// </summary>
            public event EventHandler<HrmResult> HeartRateAvailable { add { } remove { } }
            public HrmResult LastHeartRateSample => null;
        }

        /// <summary>
        /// Runs the given seconds of samples; swinging moves both controllers 0.5 m back and forth
        /// once a second. Returns the calories burned.
        /// </summary>
        private float Run(double seconds, bool swinging)
        {
            float calories = 0;
            // Steps of 14 ms while t is under seconds*1000: 60 seconds gives t = 0, 14, ...,
            // 59990, which is 4286 samples.
            for (double t = 0; t < seconds * 1000; t += 14)
            {
                _now += 14;
                // 0.25·sin(2π·now/1000) swings each controller's x by 0.25 m either side of its
                // rest spot, giving 0.5 m of travel per one-second cycle, with the two hands
                // moving in opposite directions.
                float offset = swinging ? 0.25f * (float)Math.Sin(_now / 1000 * 2 * Math.PI) : 0;
                var sample = TrackingSample.Create(false);
                sample.Timestamp = _now;
                sample.HMD = Device(0, 1.7f, 0);
                sample.LeftController = Device(-0.3f + offset, 1.2f, 0.3f);
                sample.RightController = Device(0.3f - offset, 1.2f, 0.3f);
                calories += _calculator.CalculateFromSample(sample).Calories;
            }
            return calories;
        }

        private static TrackingSample.DeviceSample Device(float x, float y, float z)
        {
            return new TrackingSample.DeviceSample { Position = new Vector3 { X = x, Y = y, Z = z }, Orientation = new Quat { W = 1 } };
        }

        [Fact]
        public void Swinging_burns_calories_and_raises_the_estimated_heart_rate()
        {
            Run(20, false);
            float restingHr = _ml.Metrics.EstHeartRate;

            float calories = Run(60, true);

            Assert.True(calories > 0);
            Assert.True(_calculator.Metrics.EstHeartRate > restingHr + 20, $"{restingHr} -> {_calculator.Metrics.EstHeartRate}");
        }

        [Fact]
        public void Standing_still_for_over_15_seconds_zeroes_the_burn()
        {
            Run(30, true);
            float heartRateSent = -1;
            // Subscribed only after the active half minute, so heartRateSent stays -1 unless a
            // value is raised during the still period.
            _calculator.CalcHRChanged += (s, hr) => heartRateSent = hr;

            // These 16 still seconds carry past the 15 s threshold; only the following 4 s are
            // measured.
            Run(16, false);
            float stillCalories = Run(4, false);

            Assert.Equal(0, stillCalories);
            Assert.Equal(0, _calculator.Metrics.EstHeartRate);
            Assert.Equal(0, heartRateSent);
        }

        [Fact]
        public void A_pause_of_over_10_seconds_counts_as_rest()
        {
            Run(60, true);
            float before = _ml.Metrics.EstHeartRate;
            _now += 15000;

            Run(1.5, true);

            Assert.True(_ml.Metrics.EstHeartRate < before - 10, $"{before} -> {_ml.Metrics.EstHeartRate}");
        }
    }
}
