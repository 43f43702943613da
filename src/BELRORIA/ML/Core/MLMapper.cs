/*
 * Flattens one moment of tracking data into the float feature array that a model reads, with the
 * layout fixed by a ModelConfig. The constructor works out the section sizes and offsets once in
 * InitParams. MapAllSamples then fills the array in three parts: the enabled body values first,
 * then one block for the current frame, then one block per configured window. Each block is
 * written by MapSampleToOffset as three equal device slices, HMD then left then right. A window
 * that is not fully populated is filled with NaN unless UseIncompleteWindows is set.
 */
using System.Collections.Generic;
using BELRORIA.ML.Core.XGBoost.Util;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;
using static BELRORIA.Fit.Core.Models.TrackingSample;

namespace BELRORIA.ML.Core
{
    internal class MLMapper
    {
        #region NaN Values
        /// <summary>
        /// NaN placeholders stand in for a window average that must not be used, so those feature
        /// slots read as NaN rather than as zero.
        /// </summary>
        static Vector3 NaNVector3 = new Vector3()
        {
            X = float.NaN,
            Y = float.NaN,
            Z = float.NaN,
        };
        static Quat NaNQuat = new Quat()
        {
            X = float.NaN,
            Y = float.NaN,
            Z = float.NaN,
            W = float.NaN
        };
        static DeviceSample NaNDeviceSample = new DeviceSample()
        {
            AngularAcceleration = NaNVector3,
            AngularVelocity = NaNVector3,
            DistanceTravelled = float.NaN,
            LinearAcceleration = NaNVector3,
            LinearVelocity = NaNVector3,
            Orientation = NaNQuat,
            Position = NaNVector3
        };
        #endregion
        /// <summary>
        /// Read on every call, so its Include/Use flags and Windows length must not change after
        /// construction, or the precomputed sizes go stale.
        /// </summary>
        ModelConfig _modelConfig;

        /// <summary>
        /// Total length of the array returned by MapAllSamples.
        /// </summary>
        int _floatArraySize;

        /// <summary>
        /// Floats written for one device in one block: 3 per enabled vector quantity, plus 1 for
        /// distance.
        /// </summary>
        int _deviceFloatSize;

        /// <summary>
        /// Index where the current-frame block starts, directly after the body values.
        /// </summary>
        int _frameDevicesOffset;

        /// <summary>
        /// Index where the first window block starts, directly after the frame block.
        /// </summary>
        int _windowsOffset;

        public MLMapper(ModelConfig modelConfig)
        {
            this._modelConfig = modelConfig;
            InitParams();
        }

        /// <summary>
        /// Example: with all four vector flags and UseDistance on, each device takes 3+3+3+3+1 = 13
        /// floats. With only height and weight on, the header is 2 floats, so the frame block runs
        /// from 2 to 40 (3 × 13 = 39 floats), the windows start at 41, and two windows give a total
        /// length of 41 + 78 = 119.
        /// </summary>
        private void InitParams()
        {
            _deviceFloatSize =
                ((_modelConfig.IncludeLinearVelocity) ? 3 : 0) +
                ((_modelConfig.IncludeLinearAccel) ? 3 : 0) +
                ((_modelConfig.IncludeAngularVelocity) ? 3 : 0) +
                ((_modelConfig.IncludeAngularAccel) ? 3 : 0) +
                ((_modelConfig.UseDistance) ? 1 : 0);

            _floatArraySize =
                ((_modelConfig.UseHeight) ? 1 : 0) +
                ((_modelConfig.UseWeight) ? 1 : 0) +
                ((_modelConfig.UseSex) ? 1 : 0) +
                ((_modelConfig.UseBMI) ? 1 : 0);

            _frameDevicesOffset = _floatArraySize;
            _floatArraySize += _deviceFloatSize * 3;
            _windowsOffset = _floatArraySize;
            _floatArraySize += _deviceFloatSize * 3 * _modelConfig.Windows.Length;
        }

        public float[] MapAllSamples(float heightcm,
            float weightkg,
            float sex,
            float bmi,
            DeviceSample frameHmd,
            DeviceSample frameLeft,
            DeviceSample frameRight,
            Dictionary<DeviceType, List<SampleAverager>> windows)
        {
            // The header is written in the order height, weight, sex, BMI and skips each disabled
            // one. Its length therefore equals the header count in InitParams, so the frame block
            // starts exactly at _frameDevicesOffset.
            var data = new float[_floatArraySize];

            int headerOffset = 0;
            if (_modelConfig.UseHeight)
            {
                data[headerOffset] = heightcm;
                headerOffset += 1;
            }

            if (_modelConfig.UseWeight)
            {
                data[headerOffset] = weightkg;
                headerOffset += 1;
            }

            if (_modelConfig.UseSex)
            {
                data[headerOffset] = sex;
                headerOffset += 1;
            }

            if (_modelConfig.UseBMI)
            {
                data[headerOffset] = bmi;
                headerOffset += 1;
            }

            //Map the frame samples
            int offset = _frameDevicesOffset;
            MapSampleToOffset(ref data, offset, frameHmd, frameLeft, frameRight);

            //Map the Window Samples
            offset = _windowsOffset;
            // For each window index i, the dictionary must hold HMD, LeftController and
            // RightController lists with at least Windows.Length entries each. A missing key or a
            // short list throws instead of leaving a gap.
            for (int i = 0; i < _modelConfig.Windows.Length; i++)
            {
                var hmdWindow = windows[DeviceType.HMD][i];
                var leftWindow = windows[DeviceType.LeftController][i];
                var rightWindow = windows[DeviceType.RightController][i];
                // Each device is checked on its own, so one window can mix real averages for some
                // devices with NaN slots for others.
                var hmdSample = NaNDeviceSample;
                var leftSample = NaNDeviceSample;
                var rightSample = NaNDeviceSample;
                if (_modelConfig.UseIncompleteWindows || hmdWindow.IsFullyPopulated)
                    hmdSample = hmdWindow.Average;
                if (_modelConfig.UseIncompleteWindows || leftWindow.IsFullyPopulated)
                    leftSample = leftWindow.Average;
                if (_modelConfig.UseIncompleteWindows || rightWindow.IsFullyPopulated)
                    rightSample = rightWindow.Average;

                MapSampleToOffset(ref data, offset, hmdSample, leftSample, rightSample);
                // Moves on by one full block (three device slices), so window i starts at
                // _windowsOffset + i × 3 × _deviceFloatSize.
                offset += _deviceFloatSize * 3;
            }

            return data;
        }

        /// <summary>
        /// Within a block, device d starts at floatOffset + d × _deviceFloatSize. Inside each slice
        /// the order is linear velocity, linear acceleration, angular velocity, angular
        /// acceleration, then distance, and disabled quantities are skipped. Orientation and
        /// Position are never written.
        /// </summary>
        private void MapSampleToOffset(ref float[] data,
                    int floatOffset,
                    DeviceSample hmd,
                    DeviceSample left,
                    DeviceSample right)
        {
            int relativeOffset = 0;
            if (_modelConfig.IncludeLinearVelocity)
            {
                int deviceOffset = relativeOffset + floatOffset;
                data[deviceOffset] = hmd.LinearVelocity.X;
                data[deviceOffset + 1] = hmd.LinearVelocity.Y;
                data[deviceOffset + 2] = hmd.LinearVelocity.Z;

                deviceOffset = relativeOffset + floatOffset + _deviceFloatSize;
                data[deviceOffset] = left.LinearVelocity.X;
                data[deviceOffset + 1] = left.LinearVelocity.Y;
                data[deviceOffset + 2] = left.LinearVelocity.Z;

                deviceOffset = relativeOffset + floatOffset + _deviceFloatSize * 2;
                data[deviceOffset] = right.LinearVelocity.X;
                data[deviceOffset + 1] = right.LinearVelocity.Y;
                data[deviceOffset + 2] = right.LinearVelocity.Z;

                // relativeOffset moves only within a device slice. The stride between devices is
                // _deviceFloatSize, so all three devices get the same internal layout.
                relativeOffset += 3;
            }

            if (_modelConfig.IncludeLinearAccel)
            {
                int deviceOffset = relativeOffset + floatOffset;
                data[deviceOffset] = hmd.LinearAcceleration.X;
                data[deviceOffset + 1] = hmd.LinearAcceleration.Y;
                data[deviceOffset + 2] = hmd.LinearAcceleration.Z;

                deviceOffset = relativeOffset + floatOffset + _deviceFloatSize;
                data[deviceOffset] = left.LinearAcceleration.X;
                data[deviceOffset + 1] = left.LinearAcceleration.Y;
                data[deviceOffset + 2] = left.LinearAcceleration.Z;

                deviceOffset = relativeOffset + floatOffset + _deviceFloatSize * 2;
                data[deviceOffset] = right.LinearAcceleration.X;
                data[deviceOffset + 1] = right.LinearAcceleration.Y;
                data[deviceOffset + 2] = right.LinearAcceleration.Z;

                relativeOffset += 3;
            }

            if (_modelConfig.IncludeAngularVelocity)
            {
                int deviceOffset = relativeOffset + floatOffset;
                data[deviceOffset] = hmd.AngularVelocity.X;
                data[deviceOffset + 1] = hmd.AngularVelocity.Y;
                data[deviceOffset + 2] = hmd.AngularVelocity.Z;

                deviceOffset = relativeOffset + floatOffset + _deviceFloatSize;
                data[deviceOffset] = left.AngularVelocity.X;
                data[deviceOffset + 1] = left.AngularVelocity.Y;
                data[deviceOffset + 2] = left.AngularVelocity.Z;

                deviceOffset = relativeOffset + floatOffset + _deviceFloatSize * 2;
                data[deviceOffset] = right.AngularVelocity.X;
                data[deviceOffset + 1] = right.AngularVelocity.Y;
                data[deviceOffset + 2] = right.AngularVelocity.Z;

                relativeOffset += 3;
            }

            if (_modelConfig.IncludeAngularAccel)
            {
                int deviceOffset = relativeOffset + floatOffset;
                data[deviceOffset] = hmd.AngularAcceleration.X;
                data[deviceOffset + 1] = hmd.AngularAcceleration.Y;
                data[deviceOffset + 2] = hmd.AngularAcceleration.Z;

                deviceOffset = relativeOffset + floatOffset + _deviceFloatSize;
                data[deviceOffset] = left.AngularAcceleration.X;
                data[deviceOffset + 1] = left.AngularAcceleration.Y;
                data[deviceOffset + 2] = left.AngularAcceleration.Z;

                deviceOffset = relativeOffset + floatOffset + _deviceFloatSize * 2;
                data[deviceOffset] = right.AngularAcceleration.X;
                data[deviceOffset + 1] = right.AngularAcceleration.Y;
                data[deviceOffset + 2] = right.AngularAcceleration.Z;

                relativeOffset += 3;
            }

            // Distance is a single value per device, so it takes one slot, and with UseDistance on
            // it is the last float of each slice.
            if (_modelConfig.UseDistance)
            {
                int deviceOffset = relativeOffset + floatOffset;
                data[deviceOffset] = hmd.DistanceTravelled;

                deviceOffset = relativeOffset + floatOffset + _deviceFloatSize;
                data[deviceOffset] = left.DistanceTravelled;

                deviceOffset = relativeOffset + floatOffset + _deviceFloatSize * 2;
                data[deviceOffset] = right.DistanceTravelled;

                relativeOffset++;
            }
        }
    }
}
