/*
 * Converts Unity XR data into the BELRORIA core models and queues callbacks onto Unity's main
 * thread. AsBELRORIADeviceSample reads six values from an XRNodeState and passes them through the
 * vector and quaternion converters. AsBELRORIADeviceType maps XR nodes to device types. The
 * InvokeOnMainThread overloads capture their arguments in a closure and hand it to
 * UnityMainThreadTaskScheduler.
 */
using System;
using UnityEngine.XR;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Unity.Utilities
{
    public static class UnityExtensions
    {
        /// <summary>
        /// The return type is the core model Vector3, because UnityEngine is not imported in this
        /// file; the Unity type is spelled out in full.
        /// </summary>
        public static Vector3 AsBELRORIAVector3(this UnityEngine.Vector3  UnityVector3)
        {
            return new Vector3() { X = UnityVector3.x, Y = UnityVector3.y, Z = UnityVector3.z };
        }

        public static Quat AsBELRORIAQuaternion(this UnityEngine.Quaternion UnityQuat)
        {
            return new Quat() { W = UnityQuat.w, X = UnityQuat.x, Y = UnityQuat.y, Z = UnityQuat.z };
        }

        public static BELRORIA.Fit.Core.Models.TrackingSample.DeviceSample AsBELRORIADeviceSample(this XRNodeState XrNodeState)
        {
            BELRORIA.Fit.Core.Models.TrackingSample.DeviceSample ninePointDeviceSample = new BELRORIA.Fit.Core.Models.TrackingSample.DeviceSample();

            // The TryGet return values are ignored, so every field is copied whether or not the
            // node reported it.
            XrNodeState.TryGetAngularAcceleration(out UnityEngine.Vector3 angularAcceleration);
            XrNodeState.TryGetAcceleration(out UnityEngine.Vector3 acceleration);
            XrNodeState.TryGetAngularVelocity(out UnityEngine.Vector3 angularVelocity);
            XrNodeState.TryGetPosition(out UnityEngine.Vector3 pos);
            XrNodeState.TryGetRotation(out UnityEngine.Quaternion rot);
            XrNodeState.TryGetVelocity(out UnityEngine.Vector3 velocity);

            ninePointDeviceSample.AngularAcceleration = angularAcceleration.AsBELRORIAVector3();
            ninePointDeviceSample.LinearAcceleration = acceleration.AsBELRORIAVector3();
            ninePointDeviceSample.AngularVelocity = angularVelocity.AsBELRORIAVector3();
            ninePointDeviceSample.LinearVelocity = velocity.AsBELRORIAVector3();
            ninePointDeviceSample.Position = pos.AsBELRORIAVector3();
            ninePointDeviceSample.Orientation = rot.AsBELRORIAQuaternion();

            return ninePointDeviceSample;
        }

        public static DeviceType AsBELRORIADeviceType(this XRNode xRNode)
        {
            switch (xRNode)
            {
                case XRNode.Head:
                    return DeviceType.HMD;
                case XRNode.LeftHand:
                    return DeviceType.LeftController;
                case XRNode.RightHand:
                    return DeviceType.RightController;
                // Any node other than the head and the two hands falls back to HMD.
                default:
                    return DeviceType.HMD;
            }
        }

        internal static void InvokeOnMainThread(this Action obj)
        {
            UnityMainThreadTaskScheduler.QueueAction(obj);
        }

        internal static void InvokeOnMainThread<A>(this Action<A> obj, A a)
        {
            // The null-conditional inside the closure turns a null delegate into a queued no-op.
            // The argument values are captured at call time.
            UnityMainThreadTaskScheduler.QueueAction(() => obj?.Invoke(a));
        }

        internal static void InvokeOnMainThread<A, B>(this Action<A, B> obj, A a, B b)
        {
            UnityMainThreadTaskScheduler.QueueAction(() => obj?.Invoke(a, b));
        }

        internal static void InvokeOnMainThread<A, B, C>(this Action<A, B, C> obj, A a, B b, C c)
        {
            UnityMainThreadTaskScheduler.QueueAction(() => obj?.Invoke(a, b, c));
        }
    }
}
