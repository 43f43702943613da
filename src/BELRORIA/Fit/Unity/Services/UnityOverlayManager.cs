/*
 * Pushes workout overlay data to the app UI on a repeating timer. Enabling creates the timer on
 * first use and starts it. Each tick fetches stats through the base class and sends them to the UI
 * interface as an overlay update message. Disabling stops the same timer, so enable and disable
 * can alternate.
 */
using System;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;
using UnityEngine.Scripting;

using BELRORIA.Fit.Core;
using BELRORIA.Fit.Core.ActionTypes;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Services;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Unity.Services
{
    public class UnityOverlayManager : OverlayManagerBase, IOverlayManager
    {
        public void ManualTriggerOverlayButton()
        {
        }
        public OverlaySettings CurrentSettings
        {
            get
            {
                return null;
            }
        }

        public event EventHandler OverlayTriggered;

        [Preserve]
        public UnityOverlayManager(ILogger<UnityOverlayManager> logger, IWorkoutService workoutService, IExternalDeviceProvider hrm, IAppUIInterface appInterface, IDataProvider data, IConnectionChecker conChecker)
            : base(logger, workoutService, hrm, data, conChecker)
        {
            // The base class receives data and conChecker, but appInterface is kept only here for
            // sending updates.
            _logger = logger;
            _workoutService = workoutService;
            _hrm = hrm;
            _appInterface = appInterface;
        }

        public bool IsOverlayShown { get; }
        public bool IsOverlayEnabled { get; private set; }

        #region the UnityOverlayManager
        /// <summary>
        /// Milliseconds given to the update timer as its interval argument.
        /// </summary>
        private const int OVERLAY_UPDATE_INTERVAL_MS = 1000;

        private ILogger _logger;
        private IWorkoutService _workoutService;
        private IExternalDeviceProvider _hrm;
        private IAppUIInterface _appInterface;

        private SleepTimer _overlayUpdateTimer;

        public void DisableOverlay(bool immediately = false)
        {
            // The timer exists only after the first EnableOverlay, so disabling before that just
            // clears the flag.
            if (_overlayUpdateTimer != null)
            {
                _logger.LogInformation("Stopping overlay update timer");
                _overlayUpdateTimer.Stop();
            }
            IsOverlayEnabled = false;

        }
        public void EnableOverlay(OverlaySettings settings)
        {
            // Built once and reused, so later enables restart the same timer instead of adding
            // another one.
            if (_overlayUpdateTimer == null)
            {
                _logger.LogWarning("Constructing overlay update timer");
                _overlayUpdateTimer = new SleepTimer(OverlayUpdate_Tick, OVERLAY_UPDATE_INTERVAL_MS, true);
            }

            _overlayUpdateTimer.Start();
            IsOverlayEnabled = true;
        }

        /// <summary>
        /// An async void method has no caller to receive errors, so failures from GetStats are
        /// caught and logged here.
        /// </summary>
        private async void OverlayUpdate_Tick()
        {
            try
            {
                var barData = await GetStats();

                // The send runs as a discarded background task, so the tick finishes without
                // waiting for it. Its errors are caught inside the task because nothing awaits it.
                _ = Task.Run(() =>
                {
                    try
                    {
                        _appInterface.SendMessage(new OverlayUpdate("UnityService", barData));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Exception raising overlay update app interface event");
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError("An exception occurred while getting overlay stats. " + ex);
            }
        }


        public void SetButtonStateProvider(IButtonStateProvider buttons)
        {
        }
        #endregion the UnityOverlayManager
    }
}
