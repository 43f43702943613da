/*
 * Refreshes the shared NodeStates list with Unity's XR node states on each frame's Update, for
 * other code in the assembly to read.
 */
using System.Collections.Generic;
using UnityEngine;
using BELRORIA.Fit.Unity.Utilities;

namespace BELRORIA.Fit.Unity.Services
{
    
    internal class UnityTrackingBehaviour : MonoSingleton<UnityTrackingBehaviour>
    {
        internal static List<UnityEngine.XR.XRNodeState> NodeStates = new List<UnityEngine.XR.XRNodeState>();

        private void Update()
        {
            // GetNodeStates refills the one existing list, so no new list is allocated each frame.
            UnityEngine.XR.InputTracking.GetNodeStates(NodeStates);
        }
    }
}
