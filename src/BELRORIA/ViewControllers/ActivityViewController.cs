/*
 * Drives the floating overlays that show workout figures: live calories, time, squats and heart
 * rate; calories burned today; and level with XP. Each subclass supplies its own config section
 * and screen setup, and the base class builds one floating screen per instance, places it from the
 * saved menu or in-game pose on every scene change, and saves the pose back when the handle is
 * released. The static methods hold the three instances, rebuild them together, push status
 * updates into their bound properties and apply visibility to all of them. Each bound property
 * setter raises a change notification so the markup refreshes.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using BeatSaberMarkupLanguage;
using BeatSaberMarkupLanguage.Attributes;
using BeatSaberMarkupLanguage.FloatingScreen;
using BeatSaberMarkupLanguage.ViewControllers;
using BS_Utils.Utilities;
using HMUI;
using UnityEngine;
using BELRORIA.Fit.Unity;
using BELRORIA.Fit.Unity.Utilities;
using TimeUtils = BELRORIA.Fit.Unity.Utilities.TimeUtils;
using BELRORIA.Configuration;
using BELRORIA.Interfaces;
using Logger = BELRORIA.Logger;
using BELRORIA.Fit.Core.Models;
using Vector3 = UnityEngine.Vector3;

namespace BELRORIA.ViewControllers
{
    public class ActivityViewController : BSMLViewController
    {
        #region BSML

        /// <summary>
        /// The markup is read from an embedded resource in this assembly, so the resource name
        /// below must match the embedded file's manifest name.
        /// </summary>
        public override string Content => BeatSaberMarkupLanguage.Utilities.GetResourceContent(Assembly.GetExecutingAssembly(), _resourceName);

        private const string _resourceName = "BELRORIA.Resources.BSML.Activity.bsml";

        private string _label = "";
        [UIValue("label")]
        public string Label
        {
            get => _label;
            set
            {
                _label = value;
                NotifyPropertyChanged(nameof(Label));
            }
        }

        private string _value = "";
        [UIValue("value")]
        public string Value
        {
            get => _value;
            set
            {
                _value = value;
                NotifyPropertyChanged(nameof(Value));
            }
        }

        private string _description = "";
        [UIValue("description")]
        public string Description
        {
            get => _description;
            set
            {
                _description = value;
                NotifyPropertyChanged(nameof(Description));
            }
        }

        private string _footer = "";
        [UIValue("footer")]
        public string Footer
        {
            get => _footer;
            set
            {
                _footer = value;
                NotifyPropertyChanged(nameof(Footer));
            }
        }

        private string _squats = "";
        [UIValue("squats")]
        public string Squats
        {
            get => _squats;
            set
            {
                _squats = value;
                NotifyPropertyChanged(nameof(Squats));
            }
        }

        private string _heartrate = "";
        [UIValue("heartrate")]
        public string Heartrate
        {
            get => _heartrate;
            set
            {
                _heartrate = value;
                NotifyPropertyChanged(nameof(Heartrate));
            }
        }

        /// <summary>
        /// Computed from IsHeartrateEstimate, so it has no setter and is refreshed by that
        /// property's setter.
        /// </summary>
        [UIValue("heartrate-hover-hint")]
        public string HeartrateHoverHint => IsHeartrateEstimate
            ? "Estimated Heartrate"
            : "Heartrate";

        private string _time = "";
        [UIValue("time")]
        public string Time
        {
            get => _time;
            set
            {
                _time = value;
                NotifyPropertyChanged(nameof(Time));
            }
        }

        private bool _showLabel = true;
        [UIValue("show-label")]
        public bool ShowLabel
        {
            get => _showLabel;
            set
            {
                _showLabel = value;
                NotifyPropertyChanged(nameof(ShowLabel));
            }
        }

        private bool _showValue = true;
        [UIValue("show-value")]
        public bool ShowValue
        {
            get => _showValue;
            set
            {
                _showValue = value;
                NotifyPropertyChanged(nameof(ShowValue));
            }
        }

        private bool _showFooter = true;
        [UIValue("show-footer")]
        public bool ShowFooter
        {
            get => _showFooter;
            set
            {
                _showFooter = value;
                NotifyPropertyChanged(nameof(ShowFooter));
            }
        }

        private bool _showSquats = false;
        [UIValue("show-squats")]
        public bool ShowSquats
        {
            get => _showSquats;
            set
            {
                _showSquats = value;
                NotifyPropertyChanged(nameof(ShowSquats));
            }
        }

        private bool _showHeartrate = false;
        [UIValue("show-heartrate")]
        public bool ShowHeartrate
        {
            get => _showHeartrate;
            set
            {
                _showHeartrate = value;
                NotifyPropertyChanged(nameof(ShowHeartrate));
            }
        }

        private bool _showTime = false;
        [UIValue("show-time")]
        public bool ShowTime
        {
            get => _showTime;
            set
            {
                _showTime = value;
                NotifyPropertyChanged(nameof(ShowTime));
            }
        }

        /// <summary>
        /// Starts true so the hint reads as an estimate until a status update reports a measured
        /// heart rate.
        /// </summary>
        private bool _isHeartrateEstimate = true;
        [UIValue("is-heartrate-estimate")]
        public bool IsHeartrateEstimate
        {
            get => _isHeartrateEstimate;
            set
            {
                // Notifies only on a real change, because OverlayUpdateAction assigns this on
                // every status update.
                if (_isHeartrateEstimate != value)
                {
                    _isHeartrateEstimate = value;
                    NotifyPropertyChanged(nameof(IsHeartrateEstimate));
                    // The hover hint depends on this flag, so it must be re-notified here or the
                    // markup keeps the old text.
                    NotifyPropertyChanged(nameof(HeartrateHoverHint));
                }
            }
        }


        /// <summary>
        /// Read from the plugin's scene flag when the markup asks for it, so UpdateUI_Internal
        /// notifies it after each scene change.
        /// </summary>
        [UIValue("is-in-game")]
        public bool IsInGame => !Plugin.atMainMenu;

        private bool _isLoggedIn;
        [UIValue("is-logged-in")]
        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            set
            {
                _isLoggedIn = value;
                NotifyPropertyChanged(nameof(IsLoggedIn));
                // NotLoggedIn is derived from the same field, so both are notified together.
                NotifyPropertyChanged(nameof(NotLoggedIn));
            }
        }

        [UIValue("not-logged-in")]
        public bool NotLoggedIn => !_isLoggedIn;
        #endregion

        /// <summary>
        /// Shows or hides the floating screen and the canvas; the null-conditional calls make this
        /// a no-op for whichever does not exist.
        /// </summary>
        private void SetOverlayVisibility(bool vis)
        {
            // In a level whose player settings turn off texts and HUDs, a request to show is
            // turned into a hide, so the overlay follows the game's HUD setting.
            if (vis && Plugin.atMainMenu==false && BS_Utils.Plugin.LevelData.GameplayCoreSceneSetupData.playerSpecificSettings.noTextsAndHuds) {
                vis = false;
                Logger.log.Info("BELRORIA overlay will be hidden instead of shown since the ingame hud is disabled!");
            }

            _floatingScreen?.gameObject.SetActive(vis);
            _canvas?.gameObject.SetActive(vis);
        }

        private BELRORIASettingsViewController.OverlayVisibilityStates _visibility;
        /// <summary>
        /// Setting this ensures the screen exists, then resolves the state against the current
        /// scene: for example InGame while at the main menu hides the overlay. With the global
        /// ShowOverlay option off, every state hides it.
        /// </summary>
        public BELRORIASettingsViewController.OverlayVisibilityStates Visibility
        {
            get => _visibility;
            set
            {
                _visibility = value;
                // SetupScreen does nothing once the screen exists, so repeated assignments only
                // re-evaluate visibility.
                SetupScreen();
                if (BELRORIA.Configuration.PluginConfig.Instance.ShowOverlay)
                {
                    switch (_visibility)
                    {
                        case BELRORIASettingsViewController.OverlayVisibilityStates.Always: SetOverlayVisibility(true); break;
                        case BELRORIASettingsViewController.OverlayVisibilityStates.Never: SetOverlayVisibility(false); break;
                        case BELRORIASettingsViewController.OverlayVisibilityStates.InGame: SetOverlayVisibility(!Plugin.atMainMenu); break;
                        case BELRORIASettingsViewController.OverlayVisibilityStates.InMenu: SetOverlayVisibility(Plugin.atMainMenu); break;
                        default: SetOverlayVisibility(false); break;
                    }
                }
                else
                {
                    SetOverlayVisibility(false);
                }
            }
        }

        /// <summary>
        /// Both scene events rerun the placement coroutine, so the overlay is repositioned on every
        /// switch between menu and game.
        /// </summary>
        protected void Awake()
        {
            BSEvents.gameSceneActive += BSEvents_gameSceneActive;
            BSEvents.menuSceneActive += BSEvents_menuSceneActive;
            
            SetupScreen();
            
            // Login Observer
            CoreServiceManager.OnLoginStateChanged -= OnLoginStateChanged;
            // Removing the handler before adding it keeps a single subscription if Awake runs more
            // than once on this instance.
            CoreServiceManager.OnLoginStateChanged += OnLoginStateChanged;
                        // Seeds the login flag from the current state, because the event only
                        // reports later changes.
                        IsLoggedIn = CoreServiceManager.IsLoggedIn;
        }

        private void BSEvents_menuSceneActive() => UpdateUIFromOverlaySettings();
        private void BSEvents_gameSceneActive() => UpdateUIFromOverlaySettings();

        protected override void OnDestroy()
        {
            base.OnDestroy();
            BSEvents.gameSceneActive -= BSEvents_gameSceneActive;
            BSEvents.menuSceneActive -= BSEvents_menuSceneActive;

            // The screen was parented under this holder object in SetupScreen, so destroying the
            // holder also takes the screen's hierarchy with it.
            Destroy(_gameObject);
            if(_canvas) Destroy(_canvas.gameObject);
            if(_positionTracker) Destroy(_positionTracker.gameObject);
            if (_floatingScreen)
            {
                Destroy(_floatingScreen);
            }
        }

        /// <summary>
        /// Each subclass must override this with its own section of PluginConfig; the base version
        /// throws when read.
        /// </summary>
        protected virtual IActivityOverlay _overlayConfig=>throw new System.NotImplementedException("Must create an override for _overlayConfig in ActivityViewController!");

        /// <summary>
        /// Runs on the shared coroutine starter, so the in-game wait for the HUD keeps going even
        /// if this view's own object is inactive.
        /// </summary>
        protected void UpdateUIFromOverlaySettings()
        {
            SharedCoroutineStarter.instance.StartCoroutine(UpdateUI_Internal());
        }

		/// <summary>
		/// Places and scales the screen for the current scene, then applies movement, visibility
		/// and the time flag from config. Up to the first yield it runs synchronously inside
		/// StartCoroutine.
		/// </summary>
		private IEnumerator UpdateUI_Internal()
		{
			// The screen's original scale is captured only on the first run, while it is still
			// zero, so returning to the menu can restore it after the in-game scale has been
			// applied.
			if (_origScale == Vector3.zero)
            {
                 _origScale = _floatingScreen.GetComponent<Canvas>().transform.localScale;
			}
            
            if (Plugin.atMainMenu)
            {
                // In the menu the in-game helpers are torn down, so the next level builds a fresh
                // position tracker under that level's HUD.
                if (_canvas != null)
                {
                    Destroy(_canvas.gameObject);
                    _canvas = null;
                }
                if (_positionTracker != null)
                {
                    Destroy(_positionTracker.gameObject);
                    _positionTracker = null;
                }
                _floatingScreen.ScreenPosition = _overlayConfig.MenuPosition.AsUnityVector3();
                _floatingScreen.ScreenRotation = _overlayConfig.MenuRotation.AsUnityQuaternion();
                _floatingScreen.GetComponent<Canvas>().transform.localScale = _origScale;
            }
            else
            {
                // During the tutorial the coroutine stops here, leaving placement, handle and
                // visibility as they were.
                if(Plugin.atTutorial) yield break;

                _floatingScreen.ScreenPosition = _overlayConfig.InGamePosition.AsUnityVector3(); 
                _floatingScreen.ScreenRotation = _overlayConfig.InGameRotation.AsUnityQuaternion(); 
                // In game the canvas uses a fixed 0.06 scale rather than the captured menu scale.
                _floatingScreen.GetComponent<Canvas>().transform.localScale = new Vector3(0.06f, 0.06f, 0.06f); 
                
                // The tracker is created only once per level; later runs take the else branch and
                // just move it to the saved pose.
                if (_positionTracker == null) 
                {
                    _positionTracker = new GameObject("BELRORIAOverlayPositionTracker").AddComponent<FlyingHudPositionTracker>();
                    
                   // The screen stays hidden until the game HUD is active. If HUDs are turned off
                   // it stays hidden, which matches SetOverlayVisibility.
                   _floatingScreen.gameObject.SetActive(false);

                   if (!BS_Utils.Plugin.LevelData.GameplayCoreSceneSetupData.playerSpecificSettings.noTextsAndHuds)
                   {
                       // Polls every frame until some CoreGameHUDController is active and enabled;
                       // the FirstOrDefault below therefore finds one.
                       yield return new WaitUntil(() => Resources.FindObjectsOfTypeAll<CoreGameHUDController>().Any(h => h.isActiveAndEnabled));

                       _floatingScreen.gameObject.SetActive(true);

                       var gameHud = Resources.FindObjectsOfTypeAll<CoreGameHUDController>().FirstOrDefault(h => h.isActiveAndEnabled);

                       _positionTracker.SetScreen(_floatingScreen);
                       _positionTracker.transform.SetPositionAndRotation(_overlayConfig.InGamePosition.AsUnityVector3(), _overlayConfig.InGameRotation.AsUnityQuaternion());
                       // Parenting with worldPositionStays true keeps the saved world pose while
                       // the tracker follows the HUD from then on.
                       _positionTracker.transform.SetParent(gameHud.transform, true);
                   }
                }
                else
                {
                    // Re-applied in game (after a drag): the tracker takes the saved pose too.
                    _positionTracker.transform.SetPositionAndRotation(_overlayConfig.InGamePosition.AsUnityVector3(), _overlayConfig.InGameRotation.AsUnityQuaternion());
                }
            }
            _floatingScreen.ShowHandle = _overlayConfig.AllowMovement;
            // Assigning through the property re-evaluates visibility for the current scene, after
            // the placement above.
            Visibility =  _overlayConfig.Visibility;

            // Only the current-activity config has a ShowTime setting, so the other overlays keep
            // their existing flag.
            if(_overlayConfig is CurrentActivityOverlayConfig)
                ShowTime = (_overlayConfig as CurrentActivityOverlayConfig).ShowTime;
            NotifyPropertyChanged(nameof(IsInGame));
        }
        
        private void OnConfigUpdated_Internal()
        {
            UpdateUIFromOverlaySettings();
        }

        /// <summary>
        /// Builds the floating screen once, on a 100 by 100 canvas, and keeps it across scene loads
        /// by parenting it under a DontDestroyOnLoad holder.
        /// </summary>
        private void SetupScreen()
        {
            if (_floatingScreen == null)
            {
                // _floatingScreen is assigned before Setup and UpdateUIFromOverlaySettings run.
                // Their synchronous step sets Visibility, which calls back into SetupScreen, and
                // that nested call must find the screen already set.
                _floatingScreen = FloatingScreen.CreateFloatingScreen(new UnityEngine.Vector2(100f, 100f), true, new UnityEngine.Vector3(0f, 1f, 1f), UnityEngine.Quaternion.identity);
                _floatingScreen.SetRootViewController(this, AnimationType.In);
                _floatingScreen.ShowHandle = false;

                _gameObject = new GameObject();
                Object.DontDestroyOnLoad(_gameObject);

                _floatingScreen.transform.SetParent(_gameObject.transform);

                // The subclass override runs here; it resizes the screen and sets the fixed label
                // text, so it needs _floatingScreen to exist.
                Setup();

                UpdateUIFromOverlaySettings();

                _floatingScreen.HandleGrabbed += _floatingScreen_HandleGrabbed;
                _floatingScreen.HandleReleased += _floatingScreen_HandleReleased;
            }
        }

        /// <summary>
        /// Turns the screen's background Image on or off, and logs and returns when the object or
        /// the image is missing.
        /// </summary>
        private void ToggleFloatingScreenBackground(bool enabled)
        {            
            if (_floatingScreen.gameObject == null)
            {
                Logger.log.Warn("Floating Screen is null!");
                return;
            }
            
            UnityEngine.UI.Image image = _floatingScreen.gameObject.GetComponent<UnityEngine.UI.Image>();
            if (image == null)
            {
                Logger.log.Debug("No background");
                return;
            }
            
            image.enabled = enabled;
        }

        /// <summary>
        /// Saves the released pose into the menu or in-game slot, depending on where the drag
        /// happened, and stores rotation as Euler angles. It then writes the config and re-applies
        /// placement so the tracker takes the new pose.
        /// </summary>
        private void _floatingScreen_HandleReleased(object sender, FloatingScreenHandleEventArgs e)
        {
            var position = e.Position;
            var rotation = e.Rotation;
            if (Plugin.atMainMenu)
            {
                _overlayConfig.MenuPosition = position.AsBELRORIAVector3();
                _overlayConfig.MenuRotation = rotation.eulerAngles.AsBELRORIAVector3();
            }
            else
            {
                _overlayConfig.InGamePosition = position.AsBELRORIAVector3();
                _overlayConfig.InGameRotation = rotation.eulerAngles.AsBELRORIAVector3();
            }
            PluginConfig.Instance.Save();
            UpdateUIFromOverlaySettings();
        }

        private void _floatingScreen_HandleGrabbed(object sender, FloatingScreenHandleEventArgs e)
        {
            Plugin.Log("Grabbed!");
        }
        
        protected virtual void Setup() { throw new System.NotImplementedException("Must create an override for Setup in ActivityViewController!"); }

        private void OnUserListUpdated()
        {
            IsLoggedIn = CoreServiceManager.IsLoggedIn;
        }
        private void OnLoginStateChanged(bool loggedIn) => IsLoggedIn = loggedIn;

        /// <summary>
        /// Runs after the markup is parsed; the body is empty.
        /// </summary>
        [UIAction("#post-parse")]
        void PostParse()
        {
            
        }

        /// <summary>
        /// One instance per overlay kind, held statically so the static update and visibility
        /// methods can reach them.
        /// </summary>
        private static ActivityViewController _currentActivityViewController;
        private static ActivityViewController _dailyActivityViewController;
        private static ActivityViewController _levelViewController;

        /// <summary>
        /// Each destroyed instance is cleared to null so that later static calls skip it instead of
        /// touching a destroyed object.
        /// </summary>
        public static void DestroyViewControllers()
        {
            if (_currentActivityViewController != null)
            {
                Destroy(_currentActivityViewController.gameObject);
                _currentActivityViewController = null;
            }
            if (_dailyActivityViewController != null)
            {
                Destroy(_dailyActivityViewController.gameObject);
                _dailyActivityViewController = null;
            }
            if (_levelViewController != null)
            {
                Destroy(_levelViewController.gameObject);
                _levelViewController = null;
            }

            Logger.log.Debug("Finished destroying Activity View Controllers");
        }

        public static void CreateViewControllers()
        {
            // Destroying first means repeated calls never leave two sets of overlays alive.
            DestroyViewControllers();

            _currentActivityViewController = BeatSaberUI.CreateViewController<CurrentActivityViewController>();
            _dailyActivityViewController = BeatSaberUI.CreateViewController<DailyActivityViewController>();
            _levelViewController = BeatSaberUI.CreateViewController<LevelViewController>();

            _currentActivityViewController.gameObject.SetActive(true);
            _dailyActivityViewController.gameObject.SetActive(true);
            _levelViewController.gameObject.SetActive(true);
        }

        /// <summary>
        /// Pushes one status snapshot into whichever overlays exist; missing ones are skipped.
        /// </summary>
        public static void OverlayUpdateAction(OverlayStatusUpdate status)
        {
            if (_currentActivityViewController != null)
            {
                // Below 1000 kcal one decimal is shown, for example 87.34 becomes 87.3; from 1000
                // up there are no fractional digits, so 1234.56 rounds to 1235.
                _currentActivityViewController.Value = (status.CurrentCalories >= 1000f ? status.CurrentCalories.ToString("0.") : status.CurrentCalories.ToString("0.0"));
                _currentActivityViewController.Footer = TimeUtils.FormatTime(status.SecondsInWorkout);
                _currentActivityViewController.Squats = System.Math.Round(status.SquatCount).ToString();
                _currentActivityViewController.Time = System.DateTime.Now.ToShortTimeString();
                // With no measured heart rate the estimated value from the calculation metrics is
                // shown instead, and the hover hint changes to match.
                _currentActivityViewController.IsHeartrateEstimate = !status.HeartRate.HasValue;
                _currentActivityViewController.Heartrate = (!status.HeartRate.HasValue ? status.CalculationMetrics.EstHeartRate.ToString("0.") : status.HeartRate.Value.ToString("0."));
            }
            if (_dailyActivityViewController != null)
            {
                _dailyActivityViewController.Value = (status.TodayCalories.ToString("0."));
                _dailyActivityViewController.Footer = TimeUtils.FormatTime(status.SecondsToday);
            }
            if (_levelViewController != null)
            {

                _levelViewController.Value = ($"LEVEL {status.Rank}");
                // For example TotalXP 450 and RankNextRequiredXP 1000 give 450/1000 XP.
                _levelViewController.Description = (status.TotalXP + "/" + status.RankNextRequiredXP + " XP");
            }
        }

        /// <summary>
        /// Default stands for each overlay's own configured visibility; any other state is forced
        /// onto all three.
        /// </summary>
        public static void SetVisibility(BELRORIASettingsViewController.OverlayVisibilityStates state=BELRORIASettingsViewController.OverlayVisibilityStates.Default)
        {
            if (_currentActivityViewController != null)
            {
                _currentActivityViewController.Visibility = state == BELRORIASettingsViewController.OverlayVisibilityStates.Default ? PluginConfig.Instance.CurrentActivityOverlay.Visibility : state;
            }
            if (_dailyActivityViewController != null)
            {
                _dailyActivityViewController.Visibility = state == BELRORIASettingsViewController.OverlayVisibilityStates.Default ? PluginConfig.Instance.DailyActivityOverlay.Visibility : state;
            }
            if (_levelViewController != null)
            {
                _levelViewController.Visibility = state == BELRORIASettingsViewController.OverlayVisibilityStates.Default ? PluginConfig.Instance.LevelOverlay.Visibility : state;
            }

            Logger.log.Debug("Finished SetVisibility of Activity View Controllers");
        }

        /// <summary>
        /// Refreshes all three overlays; each per-overlay method below skips an instance that does
        /// not exist.
        /// </summary>
        internal static void OnConfigUpdated()
        {
            OnCurrentActivityConfigUpdated();
            OnDailyActivityConfigUpdated();
            OnLevelConfigUpdated();
        }

        internal static void OnCurrentActivityConfigUpdated()
        {
            _currentActivityViewController?.OnConfigUpdated_Internal();
        }

        internal static void OnDailyActivityConfigUpdated()
        {
            _dailyActivityViewController?.OnConfigUpdated_Internal();
        }

        internal static void OnLevelConfigUpdated()
        {
            _levelViewController?.OnConfigUpdated_Internal();
        }

        protected FloatingScreen _floatingScreen;
        protected GameObject _gameObject;
        private FlyingHudPositionTracker _positionTracker;
        /// <summary>
        /// Zero marks that the original scale has not been captured yet.
        /// </summary>
        private Vector3 _origScale = Vector3.zero;
        private Canvas _canvas;
    }

    /// <summary>
    /// The level overlay uses a 45 by 30 screen with a fixed label; its value and XP text come from
    /// OverlayUpdateAction.
    /// </summary>
    public class LevelViewController : ActivityViewController
    {
        protected override IActivityOverlay _overlayConfig => PluginConfig.Instance.LevelOverlay;

        protected override void Setup()
        {
            _floatingScreen.ScreenSize = new Vector2(45f, 30f);

            Label = "BELRORIA";
        }
    }

    public class DailyActivityViewController : ActivityViewController
    {
        protected override IActivityOverlay _overlayConfig => PluginConfig.Instance.DailyActivityOverlay;

        protected override void Setup()
        {
            _floatingScreen.ScreenSize = new Vector2(45f, 30f);

            Label = "DAILY ACTIVITY";
            // A fixed suffix displayed beside the value, which OverlayUpdateAction sets to today's
            // calories.
            Description = "/1000 KCAL";
        }
    }

    public class CurrentActivityViewController : ActivityViewController
    {
        protected override IActivityOverlay _overlayConfig => PluginConfig.Instance.CurrentActivityOverlay;

        /// <summary>
        /// The widest overlay, 60 by 30, which also turns on the squat, time and heart rate fields
        /// that the other two hide.
        /// </summary>
        protected override void Setup()
        {
            _floatingScreen.ScreenSize = new Vector2(60f, 30f);

            Label = "CURRENT ACTIVITY";
            Description = "KCAL";
            ShowSquats = true;
            ShowTime = true;
            ShowHeartrate = true;
        }
    }
}
