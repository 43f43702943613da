/*
 * VR runtime manager that reports the runtime as started once watching begins. The constructor
 * subscribes its own log handler to RuntimeStarted and creates a timer that is not yet scheduled.
 * StartWatching arms that timer for one shot after a second. The first tick sets IsRunning and
 * raises RuntimeStarted; later ticks find it running and only re-arm. Installed, shutdown and
 * standby are fixed to false, and StopWatching does nothing.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Services
{
    public class UnityVRManager : IVRRuntime, IUnityVRManager
    {

        private Microsoft.Extensions.Logging.ILogger _logger;
        public VRSystemType SystemType => VRSystemType.Unity;

        public nint? SessionHandle { get; private set; }
        public event EventHandler RuntimeStarted;
        public event EventHandler RuntimeStopping;

        private Timer _statusTimer;
        private const int STATUS_CHECK_MS = 1000;
        public UnityVRManager(
            ILogger<UnityVRManager> logger
            )
        {
            _logger = logger;
            RuntimeStarted += UnityVRManager_RuntimeStarted;
            RuntimeStopping += UnityVRManager_RuntimeStopping;
            _logger.LogInformation("Runtime manager created");
            // A due time and period of -1 create the timer disabled, so nothing fires until Change
            // is called.
            _statusTimer = new Timer(StatusTimer_Tick, null, -1, -1);
        }

       

        public bool IsWatching { get; private set; } = false;

        public bool IsRunning { get; private set; } = false;

        public bool IsInstalled => false;

        public bool IsShuttingDown => false;

        public bool? IsHmdInStandby => false;

        private void StatusTimer_Tick(object state)
        {
            
            try
            {
                if (IsRunning == false)
                {
                    lock (this)
                    {
                        IsRunning = true;
                        // The event is raised with a null sender, so handlers must not rely on the
                        // sender argument.
                        RuntimeStarted?.Invoke(null, new EventArgs());
                    }
                    // This return still passes through finally, so the timer is re-armed after the
                    // starting tick too.
                    return;
                }
            }
            catch(Exception ex)
            {
                _logger.LogError(ex, "Status timer tick ");
            }
            finally
            {
                if (IsWatching)
                {
                    // Re-arming one shot at a time, after the tick's work is done, keeps ticks
                    // from overlapping as a periodic timer could.
                    _statusTimer.Change(STATUS_CHECK_MS, -1);
                }
            }
        }
        public void StartWatching()
        {
            IsWatching = true;
            _statusTimer.Change(STATUS_CHECK_MS, -1);
        }
        public void StopWatching()
        {
        }

        private void UnityVRManager_RuntimeStopping(object sender, EventArgs e)
        {
            
        }

        private void UnityVRManager_RuntimeStarted(object sender, EventArgs e)
        {
            _logger.LogInformation("Unity VR Manager: Runtime has started");
        }
    }
}
