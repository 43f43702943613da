/*
 * Turns a model configuration's selected body measurements and per-device motion readings into
 * flat float feature vectors, and separately estimates calories burned from heart rate.
 * BuildFeatures and BuildDeviceFeatures both append device blocks through AddDeviceFeatures in
 * first, second, third order, so each feature's position depends only on the config flags.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.ML
{
    internal class MLCommon
    {
        private const double DefaultAge = 29d;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float[] BuildFeatures(ModelConfig config, float height, float weight, float sex, float bmi, TrackingSample.DeviceSample firstDevice, TrackingSample.DeviceSample secondDevice, TrackingSample.DeviceSample thirdDevice)
        {
            List<float> features = new List<float>();
            // Body measurements come before all device data, in height, weight, sex, BMI order,
            // each only when its flag is set.
            if (config.UseHeight)
            {
                features.Add(height);
            }
            if (config.UseWeight)
            {
                features.Add(weight);
            }
            if (config.UseSex)
            {
                features.Add(sex);
            }
            if (config.UseBMI)
            {
                features.Add(bmi);
            }
            // The devices here are non-nullable and convert implicitly to nullable, so these
            // blocks always hold real readings.
            AddDeviceFeatures(features, config, firstDevice);
            AddDeviceFeatures(features, config, secondDevice);
            AddDeviceFeatures(features, config, thirdDevice);
            return features.ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float[] BuildDeviceFeatures(ModelConfig config, TrackingSample.DeviceSample? firstDevice, TrackingSample.DeviceSample? secondDevice, TrackingSample.DeviceSample? thirdDevice)
        {
            List<float> features = new List<float>();
            AddDeviceFeatures(features, config, firstDevice);
            AddDeviceFeatures(features, config, secondDevice);
            AddDeviceFeatures(features, config, thirdDevice);
            return features.ToArray();
        }

        /// <summary>
        /// Each enabled group adds the same count whether or not the device is present: three for
        /// each vector group and one for distance, with NaN filling in for a missing device. With
        /// every flag on, each device adds 13 floats, so three devices add 39.
        /// </summary>
        private static void AddDeviceFeatures(List<float> features, ModelConfig config, TrackingSample.DeviceSample? device)
        {
            bool present = device.HasValue;
            // The default sample is never read unless present is true.
            TrackingSample.DeviceSample sample = device.GetValueOrDefault();
            if (config.IncludeLinearVelocity)
            {
                features.AddRange(new float[]{present ? sample.LinearVelocity.X : float.NaN, present ? sample.LinearVelocity.Y : float.NaN, present ? sample.LinearVelocity.Z : float.NaN});
            }
            if (config.IncludeLinearAccel)
            {
                features.AddRange(new float[]{present ? sample.LinearAcceleration.X : float.NaN, present ? sample.LinearAcceleration.Y : float.NaN, present ? sample.LinearAcceleration.Z : float.NaN});
            }
            if (config.IncludeAngularVelocity)
            {
                features.AddRange(new float[]{present ? sample.AngularVelocity.X : float.NaN, present ? sample.AngularVelocity.Y : float.NaN, present ? sample.AngularVelocity.Z : float.NaN});
            }
            if (config.IncludeAngularAccel)
            {
                features.AddRange(new float[]{present ? sample.AngularAcceleration.X : float.NaN, present ? sample.AngularAcceleration.Y : float.NaN, present ? sample.AngularAcceleration.Z : float.NaN});
            }
            if (config.UseDistance)
            {
                features.Add(present ? sample.DistanceTravelled : float.NaN);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float CalculateCalories(float weight, float? age, int? sex, float heartRate, float seconds)
        {
            double baseValue;
            double ageFactor;
            // Only an explicit sex of 0 takes the first formula; null or any other value uses the
            // second.
            if (sex.GetValueOrDefault() == 0 & sex.HasValue)
            {
                baseValue = -20.4022 + 0.4472 * heartRate - 0.1263 * weight;
                ageFactor = 0.074;
            }
            else
            {
                baseValue = -55.0969 + 0.6309 * heartRate + 0.1988 * weight;
                ageFactor = 0.2017;
            }
            // A missing age falls back to DefaultAge, 29 years.
            double ageTerm = age.HasValue ? ageFactor * age.GetValueOrDefault() : ageFactor * DefaultAge;
            // Dividing by 4.184, the joules-per-calorie factor, gives a per-minute rate.
            float perMinute = (float)((baseValue + ageTerm) / 4.184);
            // The per-minute rate is scaled to the duration, so 6 per minute over 30 seconds gives
            // 3.
            return perMinute / 60f * seconds;
        }
    }
}
