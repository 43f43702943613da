/*
 * Holds one timestamped snapshot of the head and both controllers, each with pose, velocities,
 * accelerations and distance travelled. Create stamps it with a monotonic millisecond clock.
 * DeviceSamples lists only the devices whose data is not all zero. Each DeviceSample can test
 * itself for zero, compare motion with another sample and judge its own validity.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BELRORIA.Fit.Core.Models
{
    [Serializable]
    public struct TrackingSample
    {
        public double Timestamp;
        public DeviceSample HMD;
        public DeviceSample LeftController;
        public DeviceSample RightController;

        /// <summary>
        /// The devices that reported anything, by type.
        /// </summary>
        public System.Collections.Generic.IDictionary<DeviceType, DeviceSample> DeviceSamples
        {
            get
            {
                // A new dictionary is built on every read, so callers never share one, and any
                // device that is all zero is left out entirely.
                var samples = new System.Collections.Generic.Dictionary<DeviceType, DeviceSample>();
                if (!HMD.IsZero()) samples.Add(DeviceType.HMD, HMD);
                if (!LeftController.IsZero()) samples.Add(DeviceType.LeftController, LeftController);
                if (!RightController.IsZero()) samples.Add(DeviceType.RightController, RightController);
                return samples;
            }
        }
        public static TrackingSample Create(bool setTime = true)
        {
            TrackingSample result = default(TrackingSample);
            // Passing false leaves the timestamp at 0, and every device stays in its default
            // all-zero state.
            result.Timestamp = setTime ? AccuTime() : 0.0;
            return result;
        }

        /// <summary>
        /// Timestamps measure intervals, not calendar time. For example, 25,000,000 ticks at a
        /// frequency of 10,000,000 gives 2500 ms.
        /// </summary>
        private static double AccuTime()
        {
            // Milliseconds from the stopwatch, whatever its tick frequency.
            return Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
        }
        [Serializable]
        public struct DeviceSample
        {
            public Vector3 Position;
            public Quat Orientation;
            public Vector3 LinearVelocity;
            public Vector3 LinearAcceleration;
            public Vector3 AngularVelocity;
            public Vector3 AngularAcceleration;
            public float DistanceTravelled;
            /// <summary>
            /// True only when every vector and the orientation report zero and the distance is
            /// exactly 0.
            /// </summary>
            public bool IsZero()
            {
                return Position.IsZero()
                    && Orientation.IsZero()
                    && LinearAcceleration.IsZero()
                    && LinearVelocity.IsZero()
                    && AngularAcceleration.IsZero()
                    && AngularVelocity.IsZero()
                    && DistanceTravelled == 0f;
            }
            /// <summary>
            /// DistanceTravelled is not compared here.
            /// </summary>
            public bool MotionEquals(DeviceSample d)
            {
                return AngularAcceleration.Equals(d.AngularAcceleration)
                    && AngularVelocity.Equals(d.AngularVelocity)
                    && Position.Equals(d.Position)
                    && Orientation.Equals(d.Orientation)
                    && LinearVelocity.Equals(d.LinearVelocity)
                    && LinearAcceleration.Equals(d.LinearAcceleration);
            }
            /// <summary>
            /// Only the linear velocity components are range-checked. For example, a LinearVelocity
            /// of (0, 16, 0) fails, while (15, 0, 0) passes because the comparison is strict.
            /// </summary>
            public bool IsValid()
            {
                if (IsZero())
                {
                    return false;
                }
                // A sample is rejected if it is all zero or if any single velocity component
                // exceeds 15 in magnitude.
                if (Math.Abs(LinearVelocity.X) > 15f || Math.Abs(LinearVelocity.Y) > 15f || Math.Abs(LinearVelocity.Z) > 15f)
                {
                    return false;
                }
                return true;
            }
        }
    }
}
