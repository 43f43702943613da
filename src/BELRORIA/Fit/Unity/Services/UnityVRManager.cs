/*
 * Reports the Unity VR runtime as started by polling on a one-shot timer once watching begins. The
 * first tick sets IsRunning and raises RuntimeStarted, whose handler, subscribed in the
 * constructor, logs it; each later tick just rearms the timer while IsWatching holds. Installed,
 * shutdown and standby queries are fixed at false.
 */
using System;
using System.Threading;
using UnityEngine;
using BELRORIA.Fit.Core.Utilities;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Unity.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using BELRORIA.Fit.Unity.Utilities;
using UnityEngine.Scripting;

namespace BELRORIA.Fit.Unity.Services
{
	public class UnityVRManager : IUnityVRManager
	{
		[Preserve]
		public UnityVRManager(ILogger<UnityVRManager> logger)
		{
			_logger = logger;

			this.RuntimeStarted += UnityVRManager_RuntimeStarted;
			this.RuntimeStopping += UnityVRManager_RuntimeStopping;

			_logger.LogInformation("Runtime manager created");

			// Created disarmed, with due time and period both Infinite, so nothing fires until
			// StartWatching.
			_statusTimer = new Timer(StatusTimer_Tick, null, Timeout.Infinite, Timeout.Infinite);
		}

		private void StatusTimer_Tick(object state)
		{
			try
			{
				if (!IsRunning)
				{
					lock (this)
					{
						IsRunning = true;
						RuntimeStarted?.Invoke(null, new EventArgs());
					}
				}
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Status timer tick ");
			}
			finally
			{
				if (IsWatching)
				{
					// Rearming as a one-shot in finally, instead of using a period, schedules the
					// next tick only after this one finishes and lets a cleared IsWatching end the
					// polling.
					_statusTimer.Change(STATUS_CHECK_MS, Timeout.Infinite);
				}
			}
		}

		public VRSystemType SystemType { get => VRSystemType.Unity; }
		public nint? SessionHandle { get; private set; }
		public bool IsWatching { get; private set; }
		public bool IsRunning { get; private set; }
		public event EventHandler RuntimeStarted;
		public event EventHandler RuntimeStopping;

		public void StartWatching()
		{
			IsWatching = true;
			_statusTimer.Change(STATUS_CHECK_MS, Timeout.Infinite);
		}

		public void StopWatching()
		{
			// Only clears the flag: a tick already scheduled still runs once, then leaves the
			// timer disarmed.
			IsWatching = false;
		}

		public bool IsInstalled { get => false; }
		public bool IsShuttingDown { get => false; }
		public bool? IsHmdInStandby => false;

		private void UnityVRManager_RuntimeStopping(object sender, EventArgs e)
		{
			_logger.LogInformation("Unity VR Manager: Runtime is stopping");
		}

		private void UnityVRManager_RuntimeStarted(object sender, EventArgs e)
		{
			_logger.LogInformation("Unity VR Manager: Runtime has started");
		}

		private ILogger _logger;
		private Timer _statusTimer;

		private const int STATUS_CHECK_MS = 1000;
	}
}
