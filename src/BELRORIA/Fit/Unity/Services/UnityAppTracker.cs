/*
 * Implements the app tracker interfaces for Unity. It reports itself as always available, hooks
 * the VR runtime's start and stop events when constructed, and records whether Start or Stop was
 * called last.
 */
using Microsoft.Extensions.Logging;
using System;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Services;
using BELRORIA.Fit.Unity.Interfaces;

namespace BELRORIA.Fit.Unity.Services
{
    public class UnityAppTracker : IAppTracker, IUnityAppTracker
    {
        ILogger _logger;

        IUnityVRManager _unityVRManager;

        bool _started;

        [UnityEngine.Scripting.Preserve]
        public UnityAppTracker(ILogger<UnityAppTracker> logger, IUnityVRManager unityVRManager)
        {
            _logger = logger;
            _unityVRManager = unityVRManager;

            _unityVRManager.RuntimeStarted += RuntimeStarted;
            _unityVRManager.RuntimeStopping += RuntimeStopping;
        }

        private void RuntimeStopping(object sender, EventArgs e)
        {
        }

        private void RuntimeStarted(object sender, EventArgs e)
        {
        }

        public bool IsAvailable { get => true; }

        public event EventHandler<AppTrackerEventArgs> AppChanged;

        public void InvokeAppChange()
        {
        }

        public void Start()
        {
            // Start and Stop only toggle this flag; they leave the VR runtime subscriptions made
            // in the constructor in place.
            _started = true;
        }

        public void Stop()
        {
            _started = false;
        }

        public void SetLastApp(TrackedAppInfo appInfo)
        {
        }
    }
}
