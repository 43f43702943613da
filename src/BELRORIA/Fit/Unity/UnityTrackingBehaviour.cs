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
            // Fills a new list and then swaps it in, because GetSample reads the shared one from
            // the tracking thread while this runs.
            var nodeStates = new List<XRNodeState>();
            InputTracking.GetNodeStates(nodeStates);
            NodeStates = nodeStates;
        }

        
    }
}
