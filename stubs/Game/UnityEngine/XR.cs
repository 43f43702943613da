// Stand-in for UnityEngine.XR (XRModule): InputTracking.GetNodeStates and XRNodeState, reporting the head and
// hand poses the runner sets through StandIn.Host.SetPose. Velocity and acceleration are given by the runner
// or derived from successive poses.
using System;
using System.Collections.Generic;

namespace UnityEngine.XR
{
    public enum XRNode { LeftEye = 0, RightEye = 1, CenterEye = 2, Head = 3, LeftHand = 4, RightHand = 5, GameController = 6, TrackingReference = 7, HardwareTracker = 8 }

    [Flags]
    internal enum AvailableTrackingData { None = 0, Position = 1, Rotation = 2, Velocity = 4, AngularVelocity = 8, Acceleration = 16, AngularAcceleration = 32 }

    public struct XRNodeState
    {
        internal AvailableTrackingData m_Available;
        internal Vector3 m_Position, m_Velocity, m_AngularVelocity, m_Acceleration, m_AngularAcceleration;
        internal Quaternion m_Rotation;

        public XRNode nodeType { get; set; }
        public bool tracked { get; set; }
        public ulong uniqueID { get; set; }

        public bool TryGetPosition(out Vector3 position) { position = m_Position; return Has(AvailableTrackingData.Position); }
        public bool TryGetRotation(out Quaternion rotation) { rotation = m_Rotation; return Has(AvailableTrackingData.Rotation); }
        public bool TryGetVelocity(out Vector3 velocity) { velocity = m_Velocity; return Has(AvailableTrackingData.Velocity); }
        public bool TryGetAngularVelocity(out Vector3 angularVelocity) { angularVelocity = m_AngularVelocity; return Has(AvailableTrackingData.AngularVelocity); }
        public bool TryGetAcceleration(out Vector3 acceleration) { acceleration = m_Acceleration; return Has(AvailableTrackingData.Acceleration); }
        public bool TryGetAngularAcceleration(out Vector3 angularAcceleration) { angularAcceleration = m_AngularAcceleration; return Has(AvailableTrackingData.AngularAcceleration); }

        private bool Has(AvailableTrackingData d) => (m_Available & d) != 0;
    }

    public static class InputTracking
    {
        internal sealed class Pose
        {
            public bool Tracked = true;
            public Vector3 Position, Velocity, AngularVelocity, Acceleration, AngularAcceleration;
            public Quaternion Rotation = Quaternion.identity;
            public double Stamp = -1;
        }

        private static readonly object s_lock = new object();
        private static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Until the runner sets a pose, the head stands at 1.7 m and both hands at 1.2 m height,
        /// all tracked, with identity rotation and zero velocity, whereas Unity reports whatever
        /// nodes the connected device tracks.
        /// </summary>
        private static readonly Dictionary<XRNode, Pose> s_poses = new Dictionary<XRNode, Pose>
        {
            [XRNode.Head] = new Pose { Position = new Vector3(0f, 1.7f, 0f) },
            [XRNode.LeftHand] = new Pose { Position = new Vector3(-0.3f, 1.2f, 0.3f) },
            [XRNode.RightHand] = new Pose { Position = new Vector3(0.3f, 1.2f, 0.3f) },
        };

        public static event Action<XRNodeState> trackingAcquired;
        public static event Action<XRNodeState> trackingLost;

        /// <summary>Fills the list (cleared first) with the head and both hands as last set by the runner.</summary>
        public static void GetNodeStates(List<XRNodeState> nodeStates)
        {
            if (nodeStates == null) throw new ArgumentNullException(nameof(nodeStates));
            nodeStates.Clear();
            lock (s_lock)
            {
                foreach (var pair in s_poses)
                {
                    var p = pair.Value;
                    // A tracked node always reports all six availability flags (63 is their sum),
                    // and its uniqueID is fixed as the node value plus one (Head gives 4), whereas
                    // in Unity both come from the device and its runtime.
                    nodeStates.Add(new XRNodeState
                    {
                        nodeType = pair.Key,
                        tracked = p.Tracked,
                        uniqueID = (ulong)pair.Key + 1,
                        m_Available = p.Tracked ? (AvailableTrackingData)63 : AvailableTrackingData.None,
                        m_Position = p.Position, m_Rotation = p.Rotation, m_Velocity = p.Velocity,
                        m_AngularVelocity = p.AngularVelocity, m_Acceleration = p.Acceleration, m_AngularAcceleration = p.AngularAcceleration,
                    });
                }
            }
        }

        /// <summary>Sets a pose; missing velocities are the change since the previous pose of that node per second.</summary>
        internal static void SetPose(XRNode node, Vector3 position, Quaternion rotation, Vector3? velocity, Vector3? angularVelocity)
        {
            lock (s_lock)
            {
                if (!s_poses.TryGetValue(node, out var p)) s_poses[node] = p = new Pose();
                var now = s_clock.Elapsed.TotalSeconds;
                var dt = p.Stamp < 0 ? 0 : (float)(now - p.Stamp);
                var v = velocity ?? (dt > 1e-4f ? (position - p.Position) / dt : p.Velocity);
                Vector3 w;
                if (angularVelocity.HasValue) w = angularVelocity.Value;
                else if (dt > 1e-4f)
                {
                    (rotation * Quaternion.Inverse(p.Rotation)).ToAngleAxis(out var angle, out var axis);
                    if (angle > 180f) angle -= 360f;
                    w = axis * (angle * Mathf.Deg2Rad / dt);
                }
                else w = p.AngularVelocity;
                if (dt > 1e-4f)
                {
                    p.Acceleration = (v - p.Velocity) / dt;
                    p.AngularAcceleration = (w - p.AngularVelocity) / dt;
                }
                p.Position = position; p.Rotation = rotation.normalized; p.Velocity = v; p.AngularVelocity = w;
                p.Stamp = now;
            }
        }

        internal static void SetTracked(XRNode node, bool tracked)
        {
            XRNodeState state;
            lock (s_lock)
            {
                if (!s_poses.TryGetValue(node, out var p)) s_poses[node] = p = new Pose();
                if (p.Tracked == tracked) return;
                p.Tracked = tracked;
                state = new XRNodeState { nodeType = node, tracked = tracked, uniqueID = (ulong)node + 1 };
            }
            (tracked ? trackingAcquired : trackingLost)?.Invoke(state);
        }

        internal static (Vector3 position, Quaternion rotation, bool tracked) GetPose(XRNode node)
        {
            lock (s_lock) return s_poses.TryGetValue(node, out var p) ? (p.Position, p.Rotation, p.Tracked) : (Vector3.zero, Quaternion.identity, false);
        }
    }
}
