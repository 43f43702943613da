/*
 * Flattens a set of user attributes and three tracked devices' motion data into one fixed-length
 * float vector whose layout comes from a Registry. The constructor calls GetStub once to work out
 * the per-device feature count, the block offsets and the total length. WriteStub then fills the
 * attribute slots and passes the current three samples, and then each window's three averages, to
 * CloneStub, which lays every trio out in the same per-device order. The offsets are cached at
 * construction, so changing the Registry's flags or Windows afterwards leaves them stale.
 */
using biz.Exporters;
using System.Collections.Generic;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.ML.Listeners
{
    class TagPredicateListener
    {
        private Registry m_Record;
        /// <summary>
        /// The NaN vector and quaternion build _Listener, a sample whose every field is NaN, which
        /// WriteStub uses in place of a window average it may not use.
        /// </summary>
        private static Vector3 m_Collection = new Vector3() { X = float.NaN, Y = float.NaN, Z = float.NaN };
        private static Quat test = new Quat() { X = float.NaN, Y = float.NaN, Z = float.NaN, W = float.NaN };
        private static TrackingSample.DeviceSample _Listener = new TrackingSample.DeviceSample()
        {
            AngularAcceleration = m_Collection,
            AngularVelocity = m_Collection,
            DistanceTravelled = float.NaN,
            LinearAcceleration = m_Collection,
            LinearVelocity = m_Collection,
            Orientation = test,
            Position = m_Collection
        };
        /// <summary>
        /// Total length of the output vector.
        /// </summary>
        private int _Object;
        /// <summary>
        /// Features per device: 3 for each included vector quantity plus 1 for distance, so all
        /// four vectors with distance give 13.
        /// </summary>
        private int m_List;
        /// <summary>
        /// Offset of the current-sample block, equal to the number of user attributes in use.
        /// </summary>
        private int tests;
        /// <summary>
        /// Offset of the first window block, right after the current-sample block.
        /// </summary>
        private int m_Thread;
        public TagPredicateListener(Registry spec)
        {
            m_Record = spec;
            GetStub();
        }
        private void GetStub()
        {
            m_List =
                (m_Record.IncludeLinearVelocity ? 3 : 0) +
                (m_Record.IncludeLinearAccel ? 3 : 0) +
                (m_Record.IncludeAngularVelocity ? 3 : 0) +
                (m_Record.IncludeAngularAccel ? 3 : 0) +
                (m_Record.UseDistance ? 1 : 0);
            _Object =
                (m_Record.UseHeight ? 1 : 0) +
                (m_Record.UseWeight ? 1 : 0) +
                (m_Record.UseSex ? 1 : 0) +
                (m_Record.UseBMI ? 1 : 0);

            tests = _Object;

            // The current-sample block holds three devices of m_List features each. Example: all
            // vectors plus distance (m_List 13) with height and weight on gives tests 2, m_Thread
            // 2 + 39 = 41 and, for 2 windows, a total of 41 + 78 = 119.
            _Object += m_List * 3;

            m_Thread = _Object;

            _Object += m_List * 3 * m_Record.Windows.Length;

        }
        /// <summary>
        /// setup, map, res and param2 go to the height, weight, sex and BMI slots in that order,
        /// each only when its flag is on. cfg6 must hold lists for HMD, LeftController and
        /// RightController with at least Windows.Length averagers each, or the lookups throw.
        /// </summary>
        public float[] WriteStub(float setup, float map, float res, float param2, TrackingSample.DeviceSample selection3, TrackingSample.DeviceSample last4, TrackingSample.DeviceSample key5, Dictionary<DeviceType, List<SampleAverager>> cfg6)
        {
            var info = new float[_Object];

            int tokenmax = 0;

            if (m_Record.UseHeight)
            {
                info[tokenmax] = setup;
                ++tokenmax;
            }
            if (m_Record.UseWeight)
            {
                info[tokenmax] = map;
                ++tokenmax;
            }
            if (m_Record.UseSex)
            {
                info[tokenmax] = res;
                ++tokenmax;
            }
            if (m_Record.UseBMI)
            {
                info[tokenmax] = param2;
                ++tokenmax;
            }

            // The attribute steps advance once per enabled flag, so they already end at tests; the
            // current HMD, left and right samples follow directly.
            tokenmax = tests;

            CloneStub(ref info, tokenmax, selection3, last4, key5);

            tokenmax = m_Thread;

            for (int i = 0; i < m_Record.Windows.Length; ++i)
            {
                var win_hmd = cfg6[DeviceType.HMD][i];
                var win_control_left = cfg6[DeviceType.LeftController][i];
                var win_control_right = cfg6[DeviceType.RightController][i];

                // Each device starts with the NaN sample and keeps it unless incomplete windows
                // are allowed or that device's window is fully populated, so one device can be NaN
                // while another holds real averages.
                var hmd_average = _Listener;
                var left_control_average = _Listener;
                var right_control_average = _Listener;

                if (m_Record.UseIncompleteWindows || win_hmd.IsFullyPopulated)
                {
                    hmd_average = win_hmd.Average;
                }
                if (m_Record.UseIncompleteWindows || win_control_left.IsFullyPopulated)
                {
                    left_control_average = win_control_left.Average;
                }
                if (m_Record.UseIncompleteWindows || win_control_right.IsFullyPopulated)
                {
                    right_control_average = win_control_right.Average;
                }

                CloneStub(ref info, tokenmax, hmd_average, left_control_average, right_control_average);

                // Each window block is m_List * 3 wide, so window i starts at m_Thread + i *
                // m_List * 3.
                tokenmax += m_List * 3;
            }

            return info;
        }
        /// <summary>
        /// Writes three samples as consecutive m_List-wide segments from tokenmax: filter first,
        /// then cfg2, then caller3. Within a segment the order is linear velocity, linear
        /// acceleration, angular velocity, angular acceleration, distance, skipping disabled ones,
        /// and index is the running offset inside the segment. The caller must leave 3 * m_List
        /// free slots from tokenmax.
        /// </summary>
        private void CloneStub(ref float[] info, int tokenmax, TrackingSample.DeviceSample filter, TrackingSample.DeviceSample cfg2, TrackingSample.DeviceSample caller3)
        {
            int index = 0;
            if (m_Record.IncludeLinearVelocity)
            {
                var linear_vel = index + tokenmax;
                info[linear_vel] = filter.LinearVelocity.X;
                info[linear_vel + 1] = filter.LinearVelocity.Y;
                info[linear_vel + 2] = filter.LinearVelocity.Z;

                // The same feature for the second and third samples sits one and two segment
                // widths further on; with m_List 4, linear velocity X lands at tokenmax, tokenmax
                // + 4 and tokenmax + 8.
                linear_vel = index + tokenmax + m_List;
                info[linear_vel] = cfg2.LinearVelocity.X;
                info[linear_vel + 1] = cfg2.LinearVelocity.Y;
                info[linear_vel + 2] = cfg2.LinearVelocity.Z;

                linear_vel = index + tokenmax + m_List * 2;
                info[linear_vel] = caller3.LinearVelocity.X;
                info[linear_vel + 1] = caller3.LinearVelocity.Y;
                info[linear_vel + 2] = caller3.LinearVelocity.Z;

                index += 3;
            }

            if (m_Record.IncludeLinearAccel)
            {
                var linear_accel = index + tokenmax;
                info[linear_accel] = filter.LinearAcceleration.X;
                info[linear_accel + 1] = filter.LinearAcceleration.Y;
                info[linear_accel + 2] = filter.LinearAcceleration.Z;

                linear_accel = index + tokenmax + m_List;
                info[linear_accel] = cfg2.LinearAcceleration.X;
                info[linear_accel + 1] = cfg2.LinearAcceleration.Y;
                info[linear_accel + 2] = cfg2.LinearAcceleration.Z;

                linear_accel = index + tokenmax + m_List * 2;
                info[linear_accel] = caller3.LinearAcceleration.X;
                info[linear_accel + 1] = caller3.LinearAcceleration.Y;
                info[linear_accel + 2] = caller3.LinearAcceleration.Z;

                index += 3;
            }

            if (m_Record.IncludeAngularVelocity)
            {
                var angular_vel = index + tokenmax;
                info[angular_vel] = filter.AngularVelocity.X;
                info[angular_vel + 1] = filter.AngularVelocity.Y;
                info[angular_vel + 2] = filter.AngularVelocity.Z;

                angular_vel = index + tokenmax + m_List;
                info[angular_vel] = cfg2.AngularVelocity.X;
                info[angular_vel + 1] = cfg2.AngularVelocity.Y;
                info[angular_vel + 2] = cfg2.AngularVelocity.Z;

                angular_vel = index + tokenmax + m_List * 2;
                info[angular_vel] = caller3.AngularVelocity.X;
                info[angular_vel + 1] = caller3.AngularVelocity.Y;
                info[angular_vel + 2] = caller3.AngularVelocity.Z;

                index += 3;
            }

            if (m_Record.IncludeAngularAccel)
            {
                var angular_accel = index + tokenmax;
                info[angular_accel] = filter.AngularAcceleration.X;
                info[angular_accel + 1] = filter.AngularAcceleration.Y;
                info[angular_accel + 2] = filter.AngularAcceleration.Z;

                angular_accel = index + tokenmax + m_List;
                info[angular_accel] = cfg2.AngularAcceleration.X;
                info[angular_accel + 1] = cfg2.AngularAcceleration.Y;
                info[angular_accel + 2] = cfg2.AngularAcceleration.Z;

                angular_accel = index + tokenmax + m_List * 2;
                info[angular_accel] = caller3.AngularAcceleration.X;
                info[angular_accel + 1] = caller3.AngularAcceleration.Y;
                info[angular_accel + 2] = caller3.AngularAcceleration.Z;

                index += 3;
            }

            // Distance is one value per device and comes last, so with only linear velocity and
            // distance on it fills tokenmax + 3, + 7 and + 11.
            if (m_Record.UseDistance)
            {
                var distance = index + tokenmax;
                info[distance] = filter.DistanceTravelled;

                distance = index + tokenmax + m_List;
                info[distance] = cfg2.DistanceTravelled;

                distance = index + tokenmax + m_List * 2;
                info[distance] = caller3.DistanceTravelled;

                index += 1;
            }
        }
    }
}
