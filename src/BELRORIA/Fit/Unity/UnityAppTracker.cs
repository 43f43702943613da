/*
 * App tracker that announces the host game as launched instead of watching other processes. Its
 * constructor subscribes to the injected VR manager's RuntimeStarted event. The manager's first
 * status tick therefore raises AppChanged with an AppLaunched event, CoreServiceManager's tracked
 * app info and the current process ID. InvokeAppChange raises the same event on demand. Start and
 * Stop only toggle _started, which does not gate either event, and no closed or exited event is
 * raised.
 */
using System;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Services;
using Microsoft.Extensions.Logging;

namespace BELRORIA.Fit.Unity
{
    /// <summary>
    /// This simulates if a program was started, and stays on forever.
    /// </summary>
    public class UnityAppTracker : IAppTracker, IUnityAppTracker
    {
        private Microsoft.Extensions.Logging.ILogger _logger;
        private IUnityVRManager _unityVRManager;
        private bool _started = false;

        public bool IsAvailable => true;

        public UnityAppTracker(
            ILogger<UnityAppTracker> logger,
            IUnityVRManager unityVRManager
            )
        {
            _logger = logger;
            _unityVRManager = unityVRManager;
            // Subscribing here means the tracker must exist before the VR manager's first tick,
            // since RuntimeStarted is raised only once while IsRunning stays true.
            _unityVRManager.RuntimeStarted += RuntimeStarted;
            _unityVRManager.RuntimeStopping += RuntimeStopping;
        }

        private void RuntimeStopping(object sender, EventArgs e)
        {
        }

        private void RuntimeStarted(object sender, EventArgs e)
        {
            AppChanged?.Invoke(this, new AppTrackerEventArgs()
            {
                EventType = AppTrackerEventType.AppLaunched,
                AppInfo = CoreServiceManager.TrackedAppInfo,
                PID = System.Diagnostics.Process.GetCurrentProcess().Id
            });
        }

        public event EventHandler<AppTrackerEventArgs> AppChanged;

        public void InvokeAppChange()
        {
            AppChanged?.Invoke(this, new AppTrackerEventArgs()
            {
                EventType = AppTrackerEventType.AppLaunched,
                AppInfo = CoreServiceManager.TrackedAppInfo,
                PID = System.Diagnostics.Process.GetCurrentProcess().Id
            });
        }

        public void Start()
        {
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
