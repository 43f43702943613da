/*
 * Estimates calories burned from motion-tracking samples by comparing each new sample with the
 * previously stored one. From head and controller positions and velocities it derives the distance
 * each device moved, squat counts from head drops well below a rolling head-height average, and
 * movement calories from velocity components that pass a threshold and are square-root scaled.
 * Valid frames feed rolling averagers that back the Metrics property. SetBioData and
 * SetGameDocument replace the stub body and game data; squat tracking stays off until SetBioData
 * sets a positive height factor.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;
namespace BELRORIA.Fit.Core.Services
{
    public class CalculationService : ICalculationService
    {
        private readonly ILogger _logger;

        private BioData _bioData = BioData.Stub;
        private GameDocument _gameDocument = GameDocument.Stub;
        private float _bioAdjust;
        private float _gameCoefficient;

        public bool IsInactive => false;

        public event EventHandler<float> CalcHRChanged;

        private float _burnRate;

        /// <summary>
        /// Holds the last 50 samples; only Newest is read, as the previous frame for differences.
        /// </summary>
        private Utils.CircularBuffer<TrackingSample> _samples = new CircularBuffer<TrackingSample>(50);
  
        private readonly IRollingAverager _calorieRateAverager = new RollingAverager(120);
        private readonly IRollingAverager _burnRateAverager = new RollingAverager(10000);
        private readonly IRollingAverager _movementAverager = new RollingAverager(800);

        private readonly IRollingAverager _headHeightAverager = new RollingAverager(280);
 
        private double _lastInvalidLogTimestamp;
        private double _lastSquatLogTimestamp;

        /// <summary>
        /// A new snapshot on each read; EstHeartRate is always 0 and CalMin is the rolling
        /// per-minute calorie rate.
        /// </summary>
        public CalcMetrics Metrics => new CalcMetrics 
        {
            BurnRate = _burnRate,
            EstHeartRate = 0,
            CalMin = _calorieRateAverager.Average,
        };

        private float _baselineBurn = 6.0f;

        private readonly float[] _velocityScalars = new float[10];

        /// <summary>
        /// Default kcal-to-heart-rate mapping, used until SetBioData replaces it with one that
        /// depends on sex, weight and age.
        /// </summary>
        private Func<float, float> _heartRateFromCalories = kcal => ((4.184f * kcal) + 20.4022f + 12.630001f - 1.924f) / 0.4472f;

        private float _heightFactor;

        public CalculationService(ILogger<CalculationService> logger)
        {
            _logger = logger;
            _bioAdjust = _bioData.CalculateBioAdjust();
            _gameCoefficient = _gameDocument.YURcoeff;
        }

        /// <summary>
        /// Calculate Calories from HeartRate.  
        /// Adapted from https://fitness.stackexchange.com/a/26753
        /// </summary>
        public static float CalculateCaloriesFromHeartRate(double heartRate, double seconds, BioData bioData)
        {
            // Example, Sex value 0, 120 bpm, 70 kg, age 30, 60 s: 0.4472*120 - 0.1263*70 = 44.823,
            // plus 2.22 minus 20.4022 is 26.64, times 1 min / 4.184 ≈ 6.37 kcal. A null Sex fails
            // the == 0 test and takes the second branch; the Abs turns a negative result positive.
            double minutes = seconds / 60d;
            double heartRateTerm, ageFactor;
            double? calories;
            if ((int?)bioData.Sex == 0)
            {
                heartRateTerm = 0.4472 * heartRate - 0.1263 * bioData.WeightKG;
                ageFactor = 0.074;
                calories = (heartRateTerm + ageFactor * bioData.Age - 20.4022) * minutes / 4.184;
            }
            else
            {
                heartRateTerm = 0.6309 * heartRate + 0.1988 * bioData.WeightKG;
                ageFactor = 0.2017;
                calories = (heartRateTerm + ageFactor * bioData.Age - 55.0969) * minutes / 4.184;
            }
            return (float)Math.Abs((decimal)calories.Value);
        }

		/// <summary>
		/// The first sample, or one with the same timestamp as the previous sample, returns an
		/// all-zero result, but the finally block still stores it as the next "previous".
		/// </summary>
		public CalcResults CalculateFromSample(TrackingSample item)
		{
			CalcResults result = default(CalcResults);
			try
			{
				TrackingSample previous = default(TrackingSample);
				if (_samples.Count > 0)
				{
					previous = _samples.Newest;
				}
				if (_samples.Count == 0 || item.Timestamp == previous.Timestamp)
				{
					return result;
				}

				// An invalid HMD sample is treated as absent, so head velocity stays zero and
				// distance and squat tracking are skipped.
				TrackingSample.DeviceSample? hmd = null;
				Vector3 headVelocity = default(Vector3);
				if (item.DeviceSamples.ContainsKey(DeviceType.HMD))
				{
					hmd = item.DeviceSamples[DeviceType.HMD];
					if (hmd.Value.IsValid())
					{
						headVelocity = hmd.Value.LinearVelocity;
					}
					else
					{
						hmd = null;
					}
				}

				Vector3 leftVelocity = default(Vector3);
				if (item.DeviceSamples.ContainsKey(DeviceType.LeftController) && item.DeviceSamples[DeviceType.LeftController].IsValid())
				{
					leftVelocity = item.DeviceSamples[DeviceType.LeftController].LinearVelocity;
				}

				Vector3 rightVelocity = default(Vector3);
				if (item.DeviceSamples.ContainsKey(DeviceType.RightController) && item.DeviceSamples[DeviceType.RightController].IsValid())
				{
					rightVelocity = item.DeviceSamples[DeviceType.RightController].LinearVelocity;
				}

				// Timestamps are in milliseconds; e.g. samples 11.1 ms apart give elapsed 0.0111 s
				// and a frame rate near 90.
				double elapsed = (item.Timestamp - previous.Timestamp) / 1000d;

				if (hmd.HasValue && previous.DeviceSamples.ContainsKey(DeviceType.HMD))
				{
					TrackingSample.DeviceSample previousHmd = previous.DeviceSamples[DeviceType.HMD];
					TrackingSample.DeviceSample currentHmd = hmd.Value;
					result.HmdDistanceTravelled = currentHmd.Position.DistanceFrom(previousHmd.Position);
					// The average is fed with 3 when the head is above it and 1 when below, so it
					// follows standing height more than crouches.
					if (currentHmd.Position.Y > _headHeightAverager.Average)
					{
						_headHeightAverager.Add(currentHmd.Position.Y, 3);
					}
					else
					{
						_headHeightAverager.Add(currentHmd.Position.Y, 1);
					}
					float headOffset = currentHmd.Position.Y - _headHeightAverager.Average;
					// Squats count only when the head is more than 0.15 below its average and
					// SetBioData has set the height factor; otherwise a zero is added to the
					// movement average.
					if (headOffset >= -0.15f || !(_heightFactor > 0f))
					{
						_movementAverager.Add(0f, 2);
					}
					else
					{
						float drop = currentHmd.Position.Y - previousHmd.Position.Y;
						if (drop < 0f)
						{
							// Drop in centimetres over the height factor; at 180 cm, factor =
							// sqrt(180)*π ≈ 42.15, so a 0.02 drop adds about 0.047.
							result.Squats += Math.Abs(drop * 100f) / _heightFactor;
						}
						// More than 10 squats per second is rejected as noise; the error is logged
						// at most once every 10 s.
						if ((float)(1d / elapsed) * result.Squats > 10f)
						{
							if (item.Timestamp - _lastSquatLogTimestamp > 10000d)
							{
								_lastSquatLogTimestamp = item.Timestamp;
								_logger.LogError($"Invalid Calorie Count = {result.Squats}");
							}
							result.Squats = 0f;
						}
						else if (headOffset < 0f)
						{
							float depth = Math.Abs(headOffset * 100f) / _heightFactor;
							// Elapsed hours × depth × weight × 14; e.g. 1/90 s, depth 0.5, 70 kg
							// gives about 0.0015 kcal.
							float squatCalories = (float)(elapsed / 3600d * depth * _bioData.WeightKG * 14d);
							_movementAverager.Add(squatCalories, 1);
						}
					}
				}

				// Controller distance needs the device present and valid in both samples.
				if (item.DeviceSamples.ContainsKey(DeviceType.LeftController) && previous.DeviceSamples.ContainsKey(DeviceType.LeftController))
				{
					TrackingSample.DeviceSample currentLeft = item.DeviceSamples[DeviceType.LeftController];
					TrackingSample.DeviceSample previousLeft = previous.DeviceSamples[DeviceType.LeftController];
					if (currentLeft.IsValid() && previousLeft.IsValid())
					{
						result.LeftDistanceTravelled = currentLeft.Position.DistanceFrom(previousLeft.Position);
					}
				}

				if (item.DeviceSamples.ContainsKey(DeviceType.RightController) && previous.DeviceSamples.ContainsKey(DeviceType.RightController))
				{
					TrackingSample.DeviceSample currentRight = item.DeviceSamples[DeviceType.RightController];
					TrackingSample.DeviceSample previousRight = previous.DeviceSamples[DeviceType.RightController];
					if (currentRight.IsValid() && previousRight.IsValid())
					{
						result.RightDistanceTravelled = currentRight.Position.DistanceFrom(previousRight.Position);
					}
				}

				float frameRate = (float)(1d / elapsed);
				float movementCalories = CalculateMovementCalories(headVelocity, leftVelocity, rightVelocity, _bioData.WeightKG, _bioAdjust, frameRate, 1f, _gameDocument.YURcoeff);
				float calories;
				// A movement average worth more than 1 kcal per second is dropped and only
				// velocity calories are used.
				if (_movementAverager.Average * frameRate > 1f)
				{
					calories = movementCalories;
					_logger.LogError("Calorie Tracker - movement average out of range");
				}
				else
				{
					calories = _movementAverager.Average + movementCalories;
				}

				// Frames implying more than 1 kcal per second, or negative calories, zero every
				// output and leave the averagers untouched.
				if (calories * frameRate <= 1f && !(calories < 0f))
				{
					// The per-minute rate uses a fixed coefficient of 10 instead of the game
					// coefficient, scaled by frameRate*60.
					float caloriesPerMinute = (_movementAverager.Average + CalculateMovementCalories(headVelocity, leftVelocity, rightVelocity, _bioData.WeightKG, _bioAdjust, frameRate, 1f, 10f)) * frameRate * 60f;
					_calorieRateAverager.Add(caloriesPerMinute, 1);
					if (_calorieRateAverager.Average > _burnRateAverager.Average)
					{
						_burnRateAverager.Add(_calorieRateAverager.Average, 2);
					}
					else
					{
						_burnRateAverager.Add(_calorieRateAverager.Average, 1);
					}
				}
				else
				{
					if (item.Timestamp - _lastInvalidLogTimestamp > 10000d)
					{
						_lastInvalidLogTimestamp = item.Timestamp;
						_logger.LogError($"Calorie Tracker - YP : {movementCalories} YC = {calories}");
					}
					calories = 0f;
					result.HmdDistanceTravelled = 0f;
					result.LeftDistanceTravelled = 0f;
					result.RightDistanceTravelled = 0f;
					result.Squats = 0f;
				}

				// Updated on every frame, including rejected ones, from the burn-rate average.
				_burnRate = _burnRateAverager.Average;
				result.Calories = calories;
				return result;
			}
			finally
			{
				_samples.Add(item);
			}
		}

		/// <summary>
		/// Square root of |coefficient·velocity| plus 1, so any nonzero input gives more than 1;
		/// e.g. 10 and 0.5 give sqrt(5)+1 ≈ 3.24.
		/// </summary>
		private float ScaleVelocity(float velocity, float coefficient)
        {
            return (float)(Math.Sqrt(Math.Abs(coefficient * velocity)) + 1);
        }

		/// <summary>
		/// Converts one frame to hours: scale / frameRate / 3600; at 90 fps and scale 1 that is
		/// 1/324000.
		/// </summary>
		private float CalculateFrameRatio(float scale, float frameRate)
		{
			frameRate = 1f / frameRate;
			return scale * frameRate / 3600f;
		}
        
		/// <summary>
		/// Axis components above 0.1 in magnitude go in slots 0–8 and their sum in slot 9; the mean
		/// of the contributing terms is multiplied by bioAdjust, weight and frame duration in
		/// hours. The shared array is cleared first because each call reuses it.
		/// </summary>
		private float CalculateMovementCalories(Vector3 head, Vector3 left, Vector3 right, float weight, float bioAdjust, float frameRate, float scale, float coefficient)
		{
			Array.Clear(_velocityScalars, 0, 10);
			float threshold = 0.1f;
			if (Math.Abs(head.X) > threshold)
			{
				_velocityScalars[0] = ScaleVelocity(head.X, coefficient);
			}
			if (Math.Abs(head.Y) > threshold)
			{
				_velocityScalars[1] = ScaleVelocity(head.Y, coefficient);
			}
			if (Math.Abs(head.Z) > threshold)
			{
				_velocityScalars[2] = ScaleVelocity(head.Z, coefficient);
			}
			if (Math.Abs(left.X) > threshold)
			{
				_velocityScalars[3] = ScaleVelocity(left.X, coefficient);
			}
			if (Math.Abs(left.Y) > threshold)
			{
				_velocityScalars[4] = ScaleVelocity(left.Y, coefficient);
			}
			if (Math.Abs(left.Z) > threshold)
			{
				_velocityScalars[5] = ScaleVelocity(left.Z, coefficient);
			}
			if (Math.Abs(right.X) > threshold)
			{
				_velocityScalars[6] = ScaleVelocity(right.X, coefficient);
			}
			if (Math.Abs(right.Y) > threshold)
			{
				_velocityScalars[7] = ScaleVelocity(right.Y, coefficient);
			}
			if (Math.Abs(right.Z) > threshold)
			{
				_velocityScalars[8] = ScaleVelocity(right.Z, coefficient);
			}
			int count = 0;
			for (int j = 0; j < 9; j++)
			{
				if (_velocityScalars[j] > 1f)
				{
					_velocityScalars[9] += _velocityScalars[j];
					count++;
				}
			}
			// Each contributing term exceeds 1, so this is false only when no axis passed the
			// threshold.
			if (!(_velocityScalars[9] > 1f))
			{
				return 0f;
			}
			return _velocityScalars[9] / (float)count * bioAdjust * weight * CalculateFrameRatio(scale, frameRate);
		}

        public void SetBioData(BioData bioData)
        {
            if (bioData == null)
            {
                throw new ArgumentNullException("value");
            }

            _bioData = bioData;
            // A stored BioAdjust takes precedence over the computed one.
            _bioAdjust = _bioData.BioAdjust ?? _bioData.CalculateBioAdjust();
            _heightFactor = (float)(Math.Sqrt(bioData.HeightCM) * Math.PI);
            // With frameRate 1/60 the frame ratio becomes 1/60 hour, so this is the per-minute
            // burn for a unit X velocity on all three devices at coefficient 18: (sqrt(18)+1) ×
            // bioAdjust × weight / 60.
            _baselineBurn = CalculateMovementCalories(new Vector3
            {
                X = 1f,
            }, new Vector3
            {
                X = 1f,
            }, new Vector3
            {
                X = 1f
            }, _bioData.WeightKG, _bioAdjust, 0.016666668f, 1f, 18f);

            // A null Sex falls to the default branch; a null Age uses 26 inside the lambdas, which
            // read the bioData given here.
            switch ((int?)_bioData.Sex ?? 1)
            {
                case 0:
                    _heartRateFromCalories = kcal => (4.184f * kcal + 55.0969f - 0.1988f * bioData.WeightKG - 0.2017f * (bioData.Age ?? 26)) / 0.66309f;
                    break;
                default:
                    _heartRateFromCalories = kcal => (4.184f * kcal + 20.4022f + 0.1263f * bioData.WeightKG - 0.074f * (bioData.Age ?? 26)) / 0.4472f;
                    break;
            }
        }

        public void SetGameDocument(GameDocument gameDocument)
        {
            if (gameDocument == null)
            {
                throw new ArgumentNullException("value");
            }

            _gameDocument = gameDocument;
            // Case-insensitive match on the game name; a null name skips it, and a match
            // overwrites YURcoeff on the given document.
            if (_gameDocument.GameName?.ToLower()?.Contains("beatsaber") == true)
            {
                _gameDocument.YURcoeff = 20.89f;
            }

            _gameCoefficient = _gameDocument.YURcoeff;
        }
	}
}
