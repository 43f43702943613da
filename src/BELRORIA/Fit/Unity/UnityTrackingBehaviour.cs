using UnityEngine;
using UnityEngine.XR;
using System.Collections.Generic;

namespace BELRORIA.Fit.Unity
{
    /// <summary>
    /// This allows us to live in Unity mod but access tracking information for VR devices
    /// </summary>
    internal class UnityTrackingBehaviour : MonoBehaviour
    {
        internal static List<XRNodeState> NodeStates = new List<XRNodeState>();

        private void Awake()
        {
            // Kept across scene loads, so node states keep updating through menus and songs.
            Object.DontDestroyOnLoad(gameObject);
        }


        private void Update()
        {
            // Refills the shared list in place every frame. GetSample reads it from here.
            InputTracking.GetNodeStates(NodeStates);
        }

        
    }
}
