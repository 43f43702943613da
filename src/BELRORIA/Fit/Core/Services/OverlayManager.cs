/*
 * Drives an in-game stats overlay. EnableOverlay stores settings, configures every bitmap target
 * and starts a one-second timer. Each tick works out visibility from the display mode, fetches
 * stats, sends an OverlayUpdate to the app UI on a background task and renders one bitmap for the
 * targets that need it. Trigger-button presses, debounced to 700 ms, either show the overlay for a
 * set time or toggle it, depending on the mode. Until the timer first ticks, a delayed first draw
 * renders a PAUSED frame and sends its stats. DisableOverlay hides and stops every target and the
 * timer under the same lock as enabling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using BELRORIA.Fit.Core.ActionTypes;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Models.WebSocketMessages;
using BELRORIA.Fit.Core.Utils;
using static BELRORIA.Fit.Core.Models.OverlaySettings;

namespace BELRORIA.Fit.Core.Services
{
    public class OverlayManager : OverlayManagerBase, IOverlayManager
    {
        private const int TRIGGER_DEBOUNCE_MS = 700; // Time in milliseconds to debounce trigger button presses

        private const int OVERLAY_UPDATE_FREQUENCY_MS = 1000;     // Frequency of overlay updates
        private const int MAX_HRM_AGE_MS = 7000;                   // Time in milliseconds to allow HRM data to be considered current
        /// <summary>
        /// Starts at construction time, so a trigger within 700 ms of construction is dropped.
        /// </summary>
        private DateTime _lastTrigger = DateTime.Now;
        /// <summary>
        /// Taken only by EnableOverlay and DisableOverlay, so those two never interleave.
        /// </summary>
        private object _overlayEnableMutex = new object();

        private IJsonSerializer _json;
        private ILogger _logger;
        private IWorkoutService _workoutService;
  
        private IList<IBitmapToOverlay> _bitmapToOverlays;
        private SleepTimer _overlayUpdateTimer;
        private OverlaySettings _settings;
        /// <summary>
        /// Deadline for ShowOnTrigger mode, set by TriggerOverlay to now plus OverlayShowForSec and
        /// compared on each tick.
        /// </summary>
        private DateTime _showOverlayUntil;
        private IButtonStateProvider? _buttons = null;
        private IExternalDeviceProvider? _hrm;
        private ISettingsProvider _sysSettings;
        private IOverlayRenderer _renderer;
        private IAppUIInterface _appInterface;
        private IBelroriaApiService _apiService;

        private bool _overlayDrawn = false;  // Flag used to ensure the first overlay is always drawn
        public event EventHandler? OverlayTriggered;
        private bool _overlayEnabled = false;

        /// <summary>
        /// Desired visibility. Triggers set it, each tick recomputes it from the mode, and an
        /// active notification forces it true.
        /// </summary>
        private bool _overlayVisible = false;

        RankCalculator _rankCalc;

        public OverlaySettings CurrentSettings => _settings;
        /// <summary>
        /// Subscribes to the renderer, the API service and every bitmap target before scheduling
        /// the delayed first draw.
        /// </summary>
        public OverlayManager(ILogger<OverlayManager> logger, 
            IWorkoutService workoutService, 
            IList<IBitmapToOverlay> bitmapToOverlays,
            IExternalDeviceProvider hrm, 
            ISettingsProvider sysSettings,
            IOverlayRenderer renderer,
            IAppUIInterface appInterface,
            IJsonSerializer json,
            IBelroriaApiService apiService,
            IDataProvider dataProvider,
            IConnectionChecker conChecker) : base(logger, workoutService, hrm, dataProvider, conChecker)
        {
            _json = json;
            _logger = logger;
            _bitmapToOverlays = bitmapToOverlays;
            _workoutService = workoutService;
            _hrm = hrm;
            _sysSettings = sysSettings;
            _renderer = renderer;
            _appInterface = appInterface;
            _apiService = apiService;
            _renderer.OverlayResourcesUpdated += _renderer_OverlayResourcesUpdated;
            _apiService.UserChanged += _apiService_UserChanged;
            if (_bitmapToOverlays != null)
            {
                foreach (var b2o in _bitmapToOverlays)
                {
                    b2o.RequestRedraw += B2o_RequestRedraw;
                }
            }

            FirstOverlayDraw();
        }
        private void B2o_RequestRedraw(object? sender, EventArgs e)
        {
            FirstOverlayDraw();
        }
        /// <summary>
        /// A failed stats fetch falls back to an empty update so a frame can still be drawn. Every
        /// target that is visible or always renders gets the PAUSED header and footer.
        /// </summary>
        private async Task<OverlayStatusUpdate> RenderFirstOverlay()
        {
            OverlayStatusUpdate osu = null;
            try
            {
                osu = await GetStats();
            }
            catch (Exception)
            {
                // Safety against missing user/etc
                osu = new OverlayStatusUpdate();
            }
            // Login state, visibility and settings are set after the catch, so the fallback update
            // carries them too.
            osu.IsLoggedIn = _workoutService.IsLoggedIn;
            osu.OverlayVisible = _overlayVisible;
            osu.Settings = _settings;
            _bitmapToOverlays.ForEach(x =>
            {
                if (_overlayVisible || x.AlwaysRenderOverlay)
                    x.DrawBitmapToOverlay(_renderer.RenderOverlay(osu, new OverlayNotification
                    {
                        HeaderText = "PAUSED",
                        FooterText = "Enter VR to Resume",
                        HeaderColor = "FF999999",
                        Type = NotificationType.HeaderAndFooter
                    }));
            });
            return osu;
        }
        /// <summary>
        /// Redraws only while the overlay is disabled; once it is enabled, the timer tick renders
        /// every second instead.
        /// </summary>
        private void _renderer_OverlayResourcesUpdated(object? sender, EventArgs e)
        {
            if (!_overlayEnabled)
            {
                // If the overlay is not enabled, we need to do a first draw so settings are live
                // in the background, so we can transition over quickly from shown in the menu
                // to active after game start
                RenderFirstOverlay();
            }
        }
        /// <summary>
        /// Ignored once the timer has ticked, because _overlayDrawn is then set.
        /// </summary>
        private void _apiService_UserChanged(object? sender, UserAuth? e)
        {
            if (!_overlayDrawn)
            {
                FirstOverlayDraw();
            }
        }
        /// <summary>
        /// Waits 5 seconds, then quits if the timer has ticked in the meantime. Otherwise it
        /// renders the paused frame and sends its stats to the app UI on a separate task, so a UI
        /// failure is only logged. RenderFirstOverlay never sets _overlayDrawn, so several calls
        /// within 5 seconds each lead to a draw.
        /// </summary>
        private void FirstOverlayDraw()
        {
            Task.Delay(5000).ContinueWith(async a =>
            {
                // The delay task has already completed when the continuation runs, so this returns
                // at once.
                a.Wait();
                if (_overlayDrawn) return;

                var osu = await RenderFirstOverlay();
                Task.Run(() =>
                {
                    try
                    {
                        _appInterface.SendMessage(new OverlayUpdate("Core",osu));
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, $"Exception raising overlay update app interface event");
                    }
                });
            });
        }
        /// <summary>
        /// Unsubscribes the previous provider first, so a replacement never leaves two sources
        /// feeding triggers.
        /// </summary>
        public void SetButtonStateProvider(IButtonStateProvider buttons)
        {
            if (_buttons != null)
            {
                _buttons.ButtonStateChanged -= _buttons_ButtonStateChanged;
            }
            _buttons = buttons;
            _buttons.ButtonStateChanged += _buttons_ButtonStateChanged;
        }

        public void ManualTriggerOverlayButton()
        {
            TriggerOverlay();
        }

        private void _buttons_ButtonStateChanged(object sender, BELRORIA.Fit.Core.Models.ButtonState e)
        {
            // Presses are ignored when there are no settings or no trigger button; settings arrive
            // only through EnableOverlay.
            if (_settings?.TriggerButtonState == null) return;
            if (_settings.TriggerButtonState.Matches(e))
            {
                TriggerOverlay();
            }
        }
        private void TriggerOverlay()
        {
            if (!IsOverlayEnabled) return; // Ignore triggers if overlay not enabled

            if ((DateTime.Now - _lastTrigger).TotalMilliseconds < TRIGGER_DEBOUNCE_MS) return; // Ignore triggers within debounce time
            // Raised before the mode is checked, so it fires even in Disabled mode or an unlisted
            // mode.
            OverlayTriggered?.Invoke(this, new EventArgs());
            // Updated only for accepted triggers. Example: presses at 0, 500 and 800 ms. The 0 ms
            // press is accepted, 500 is dropped (500 < 700), and 800 is accepted because 800 ms
            // have passed since 0.
            _lastTrigger = DateTime.Now;

            switch (_settings.OverlayMode)
            {
                // Unlisted modes return without logging.
                default:
                    return;
                case OverlayDisplayMode.AlwaysShow:
                    _logger.LogInformation($"Overlay is always shown, trigger ignored, but showOverlay will be called");
                    // Explicitly call all overlays to show again on trigger in case something else hid it (camera render, etc)
                    _bitmapToOverlays.ForEach(x =>
                    {
                        x.ShowOverlay();
                    });
                    break;
                case OverlayDisplayMode.Disabled:
                    _logger.LogInformation("Overlay is disabled, trigger ignored");
                    break;
                case OverlayDisplayMode.ShowOnTrigger:
                    _logger.LogInformation("Showing overlay on trigger");
                    // Example: OverlayShowForSec 5 at 12:00:00 keeps ticks showing the overlay
                    // until 12:00:05.
                    _showOverlayUntil = DateTime.Now.AddSeconds(_settings.OverlayShowForSec);
                    _overlayVisible = true;

                    break;
                case OverlayDisplayMode.ToggleOnTrigger:
                    _logger.LogInformation("Togglingoverlay on trigger");
                    // The tick never recomputes visibility in this mode, so the flip lasts until
                    // the next trigger. An active notification sets it true, and it stays true
                    // after the notification ends.
                    _overlayVisible = !_overlayVisible;
                    break;
            }
        }

        public bool IsOverlayShown => _overlayVisible;

        public bool IsOverlayEnabled => _overlayEnabled;
        
        /// <summary>
        /// Hides the targets before stopping the timer and the targets. The immediately flag is
        /// passed to each target's Stop.
        /// </summary>
        public void DisableOverlay(bool immediately = false)
        {
            lock (_overlayEnableMutex)
            {
                _logger.LogInformation($"Disabling overlay");
                _bitmapToOverlays.ForEach(x =>
                {
                    x.HideOverlay();
                });
                if (_overlayUpdateTimer != null)
                {
                    _overlayUpdateTimer.Stop();
                }
                _bitmapToOverlays.ForEach(x =>
                {
                    x.Stop(immediately);
                });
                _overlayEnabled = false;
            }        
        }
        /// <summary>
        /// Settings are swapped under the lock. The timer is built once, with the tick as its
        /// callback, and restarted on later calls, so re-enabling reuses the same timer.
        /// </summary>
        public void EnableOverlay(OverlaySettings settings)
        {
            lock (_overlayEnableMutex)
            {
                _settings = settings;
                

                _bitmapToOverlays.ForEach(x =>
                {
                    x.ConfigureOverlay(settings);
                });

                if (_overlayUpdateTimer == null)
                {
                    _logger.LogWarning($"Constructing overlay update timer");
                    _overlayUpdateTimer = new SleepTimer(OverlayUpdate_Tick, OVERLAY_UPDATE_FREQUENCY_MS, true);
                }
                _overlayUpdateTimer.Start();
                _overlayEnabled = true;
            }
        }
        private async void OverlayUpdate_Tick()
        {
            // Setting this on the first tick stops pending delayed first draws and user-change
            // redraws.
            _overlayDrawn = true; // Mark the overlay as drawn so a pending first draw is skipped

            // AlwaysShow and Disabled fix visibility on every tick, and ShowOnTrigger derives it
            // from the deadline. ToggleOnTrigger keeps whatever the last trigger set.
            if (_settings.OverlayMode == OverlayDisplayMode.AlwaysShow)
            {
                _overlayVisible = true;
            }
            else if (_settings.OverlayMode == OverlayDisplayMode.Disabled)
            {
                _overlayVisible = false;
            }
            else if (_settings.OverlayMode == OverlayDisplayMode.ShowOnTrigger)
            {
                if (DateTime.Now < _showOverlayUntil)
                {
                    _overlayVisible = true;
                }
                else
                {
                    _overlayVisible = false;
                }
            }

            OverlayStatusUpdate stats;
            try
            {
                stats = await GetStats();
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Exception fetching stats for overlay update");
                // A failed stats fetch skips the whole tick: no UI message, no redraw and no hide.
                return;
            }
            if (stats.CurrentNotification != null)
            {
                _overlayVisible = true; // Always show overlay if notification is active
            }
            stats.OverlayVisible = _overlayVisible;
            stats.Settings = _settings;

            // The UI message goes out on its own task, so a slow or throwing UI interface neither
            // delays rendering nor ends the tick.
            Task.Run(() =>
            {
                try
                {
                    _appInterface.SendMessage(new OverlayUpdate("Core", stats));

                }
                catch (Exception e)
                {
                    _logger.LogError(e, $"Exception raising overlay update app interface event");
                }
            });

            // Rendered at most once per tick and shared across targets. It stays null when no
            // target needs it.
            object? rendered = null;
            // If overlay not visible, we only need to grab the OverlayStatusUpdate so we can send it to any spectators or remote displays
            if (_overlayVisible || _bitmapToOverlays.Any(x=> x.AlwaysRenderOverlay))
            {
                // draw the bitmap and send it to bitmapToOverlays 
                rendered = _renderer.RenderOverlay(stats, CurrentNotification);
            }
  
            // Render the overlay image and send it to the bitmapToOverlays
            _bitmapToOverlays.ForEach(x =>
            {
                // rendered is null here only if RenderOverlay itself returned null; in that case
                // it is called again for this target.
                if (_overlayVisible || x.AlwaysRenderOverlay)
                {
                    // Only send the new overlay image or render the overlay image if needed
                    x.DrawBitmapToOverlay(rendered ?? _renderer.RenderOverlay(stats, CurrentNotification));

                    // Always call showOverlay in cases where something else (camera render, hammervision, etc) hides the overlay outside our control
                    if (!x.IsOverlayShown)
                    {
                        x.ShowOverlay();
                    }
                }
                // Hide the overlay if needed
                else if (x.IsOverlayShown && !x.AlwaysRenderOverlay && !_overlayVisible)
                {
                    // Only targets that are currently shown get a hide call.
                    x.HideOverlay();
                }
            });

            // The shared render is disposed after every target has drawn it, so targets must take
            // what they need inside DrawBitmapToOverlay. Dispose errors are swallowed.
            if (rendered is IDisposable disposable)
            {
                try
                {
                    disposable.Dispose(); // Cleanup Unity resources
                }
                catch
                {

                }
            }
        }

        // Broadcast endpoint
        static IPEndPoint _udpEndpoint = new IPEndPoint(IPAddress.Broadcast, 56666);
    }
}
