/*
 * Fills a tracking sample from the node states held by UnityTrackingBehaviour, copying tracked
 * head, left-hand and right-hand nodes into the HMD and controller slots. StartTracking and
 * StopTracking only flip IsTracking, which GetSample does not read, and button state is always a
 * new default instance.
 */
using System;
using UnityEngine;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Unity.Utilities;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using Microsoft.Extensions.Logging;
using UnityEngine.Scripting;

namespace BELRORIA.Fit.Unity.Services
{
	public class UnityTrackingProvider : ITrackingProvider, IStateProvider, IButtonStateProvider
	{
		[Preserve]
		public UnityTrackingProvider(ILogger<UnityTrackingProvider> logger)
		{
			_logger = logger;
			_logger.LogInformation("UnityTrackingProvider was constructed");
		}

		public VRSystemType SystemType { get => VRSystemType.Unity; }
		public bool IsTracking { get; private set; }
		public event EventHandler<TrackingStateChange> StateChanged;
		public event EventHandler<ButtonState> ButtonStateChanged;

		public TrackingSample GetSample()
		{
			var sample = TrackingSample.Create(true);
			// With the level editor active, the new sample is returned without reading any node
			// state.
			if (Plugin.isLevelEditorActive) return sample;

			try
			{
				// A null NodeStates list counts as zero entries, so the sample comes back
				// unfilled.
				for (int i = 0; i < (UnityTrackingBehaviour.NodeStates?.Count ?? 0); i++)
				{
					var ns = UnityTrackingBehaviour.NodeStates[i];
					if (!ns.tracked)
						continue;

					switch (ns.nodeType)
					{
						case UnityEngine.XR.XRNode.Head:
							sample.HMD = ns.AsBELRORIADeviceSample();
							break;
						case UnityEngine.XR.XRNode.LeftHand:
							sample.LeftController = ns.AsBELRORIADeviceSample();
							break;
						case UnityEngine.XR.XRNode.RightHand:
							sample.RightController = ns.AsBELRORIADeviceSample();
							break;
						default:
							break;
					}
				}
			}
			catch(Exception e)
			{
				// Failures are logged and swallowed; slots filled before the exception stay in the
				// returned sample.
				_logger.LogError("Exception while trying to get tracking sample! " + e);
			}

			return sample;
		}

		public void StartTracking()
		{
			IsTracking = true;
		}

		public void StopTracking()
		{
			IsTracking = false;
		}

		public ButtonState GetButtonState()
		{
			return new ButtonState();
		}

		private ILogger _logger;
	}
}
