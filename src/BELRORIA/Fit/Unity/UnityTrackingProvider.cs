/*
 * Tracking provider that turns Unity XR node states into one tracking sample. The constructor
 * creates a GameObject carrying UnityTrackingBehaviour, which refreshes the shared node list each
 * frame. GetSample reads that list, keeps the head and both hands when tracked, converts each one,
 * and adds it only if the converted sample is valid. StartTracking and StopTracking only set
 * IsTracking. Button state is always a new empty ButtonState, and neither event is raised.
 */
using System;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using Microsoft.Extensions.Logging;
using UnityEngine;
using UnityEngine.XR;

namespace BELRORIA.Fit.Unity
{
    /// <summary>
    /// This is the interface between the client and the tracking devices we're watching
    /// </summary>
    public class UnityTrackingProvider : ITrackingProvider, IStateProvider, IButtonStateProvider
    {
        private ILogger _logger;
        public UnityTrackingProvider(ILogger<UnityTrackingProvider> logger)
        {
            _logger = logger;
            _logger.LogInformation("UnityTrackingProvider was constructed");
            // Each construction adds another such GameObject; the behaviour's Awake keeps it alive
            // across scene loads.
            GameObject gameObject = new GameObject("BELRORIAUnityTrackingBehaviour");
            var c = gameObject.AddComponent<UnityTrackingBehaviour>();
        }
        public VRSystemType SystemType => VRSystemType.Unity;

        public bool IsTracking { get; private set; } = false;

        public event EventHandler<TrackingStateChange> StateChanged;
        public event EventHandler<ButtonState> ButtonStateChanged;

        public TrackingSample GetSample()
        {
            var trackingSample = new TrackingSample();
            // An empty sample, never null, is returned while the level editor is active, so
            // callers need no null check.
            if (Plugin.isLevelEditorActive) return trackingSample;
            try
            {
                for (var i = 0; i < UnityTrackingBehaviour.NodeStates.Count; i++)
                {
                    var node = UnityTrackingBehaviour.NodeStates[i].nodeType;
                    if (node == UnityEngine.XR.XRNode.Head || // make sure we only work on the head and hands
                        node == UnityEngine.XR.XRNode.LeftHand ||
                        node == UnityEngine.XR.XRNode.RightHand
                        )
                    {
                        var clna = UnityTrackingBehaviour.NodeStates[i];
                        if (clna.tracked)
                        {
                            var trackingDeviceSample = Utils.Conversions.TrackingSample.UnityToBELRORIA(clna);
                            if (trackingDeviceSample.IsValid())
                            {
                                trackingSample.DeviceSamples.Add(
                                    trackingDeviceSample.Type,
                                    trackingDeviceSample
                                    );
                            }
                        }
                    }
                }
                
            }
            catch(Exception ex)
            {
                // Any exception ends the loop and is only logged; the sample still holds the
                // devices added before it.
                Plugin.Log("Exception while trying to get tracking sample! "+ex.ToString());
            }
            
            return trackingSample;
        }

        public bool StartTracking()
        {
            IsTracking = true;
            // Always reports success, since no device has to be started.
            return true;
        }

        public void StopTracking()
        {
            IsTracking = false;
        }

        public ButtonState GetButtonState()
        {
            return new ButtonState();
        }
    }
}
