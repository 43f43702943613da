/*
 * Coordinates workout tracking in VR by turning messages from the app UI channel, account and API
 * events, VR runtime start and stop, headset standby changes, app launches and Bluetooth heart
 * rate devices into calls on the workout, tracking, overlay and heart rate services. The
 * constructor subscribes every handler. Start and Stop switch the service on and off through
 * _isStarted, which gates the delayed login, CheckStatus, app changes and UI-requested workouts.
 * Handlers that start, end or save workouts queue on one semaphore, and run/stop requests queue on
 * another. CheckStatus brings the tracker, overlay and heart rate monitor back in line with the
 * settings, _currentRuntime and _currentState.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BELRORIA.Fit.Core;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using System.Runtime;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;
using BELRORIA.Fit.Core.Exceptions;
using BELRORIA.Fit.Services;
using System.Threading;
using BELRORIA.Fit.Core.ActionTypes;
using BELRORIA.Fit.Core.Models.WebSocketMessages;
using BELRORIA.Fit.Core.Services;
using BELRORIA.Fit.Core.Watch;

namespace BELRORIA.Fit.Services
{
	/// <summary>
	/// Handlers are wired in the constructor, so events can arrive before Start is called; only the
	/// app-change and StartWorkout handlers check _isStarted and ignore events until then. Several
	/// members are protected or virtual so a subclass can change runtime handling and button state
	/// replies.
	/// </summary>
	public class CoreService : ICoreService
	{
		/// <summary>
		/// OnRunServices is raised near the start of a RunServicesAndLogin request, before the
		/// login attempt. OnStopServices is raised at the end of a StopServices request, after the
		/// overlay has been disabled.
		/// </summary>
		public event EventHandler OnRunServices;
		public event EventHandler OnStopServices;

		private const int HEARTRATE_NO_SAMPLE_RESET_TIMEOUT_MS = 15000;

		//fields
		private ILogger _logger;
		private ISettingsProvider _settings;
		private IBelroriaApiService _apiService;
		protected IDashboardProvider _dashboardProvider;
		private IWorkoutService _workoutService;
		private IAppTracker _appTracker;
		private ITrackingManager _trackingManager;
		protected IOverlayManager _overlayManager;
		protected IAppUIInterface _appUIInterface;
		private IPathProvider _pathProvider;
		protected IPluginManager _pluginManager;
		/// <summary>
		/// Single-slot gate that puts workout changes in a queue: UI start and end requests, app
		/// changes and tracking state changes each wait on it, so one workout is never ended or
		/// started twice at the same time.
		/// </summary>
		private SemaphoreSlim _workoutActionSemaphore = new SemaphoreSlim(1, 1);
		protected IButtonStateProvider _buttons;
		protected IRuntimeManager _runtimeManager;
		protected IProgramControl _programControl;
		private IStateManager _stateManager;
		private IBtLeHrmProvider _hrmProvider;
		/// <summary>
		/// Holds every device the heart rate provider reports, including devices that are skipped
		/// for connection; its DeviceListChanged event pushes the list to the UI.
		/// </summary>
		private HrmDeviceManager _hrmDevices = new HrmDeviceManager();
		/// <summary>
		/// Replaced by each heart rate sample, so it only ever holds the latest one.
		/// </summary>
		private BELRORIA.Fit.Core.Models.HrmResult _lastHR = null;
		/// <summary>
		/// Start sets this to true and Stop sets it to false; a login delayed by Start checks it
		/// again when it runs, so a Stop within that window cancels the login.
		/// </summary>
		private bool _isStarted = false;
		private IDataProvider _dataProvider;
		private IJsonSerializer _json;
		private IWebSocketReceiver _websocket;
		private IWebSocketMessageReceiver<UserSettingsChanged> _userSettingsChange;
		private IWebSocketMessageReceiver<AppListChange> _appListChange;
		private IWebSocketMessageReceiver<NotificationUserMessage> _userNotif;
		private ILocalNotifierManager _localNotifMgr;
		private SetTimeout _lastHRResetTimeout = new SetTimeout();
		private INSDReceiver _nds;
		private ILogUploader _logUploader;
		/// <summary>
		/// Unknown means no runtime is selected. SetRuntime sets it and RuntimeStopped resets it.
		/// GetOverlaySettings also uses it to pick default overlay values.
		/// </summary>
		protected VRSystemType _currentRuntime = VRSystemType.Unknown;
		/// <summary>
		/// Replaced from the data provider each time a runtime starts. Lookups lowercase the game
		/// ID first, so an entry only matches if it is stored in lowercase.
		/// </summary>
		private List<string> _gameIDBlacklist = new List<string>();

		//constructor
		public CoreService(ILogger<CoreService> logger, ISettingsProvider settings, 
			IBelroriaApiService apiService, IDashboardProvider dashboardProvider, IWorkoutService workoutService,
			IAppTracker appTracker, ITrackingManager trackingManager,
			IOverlayManager overlayManager, IAppUIInterface appInterface, IPathProvider pathProvider,
			IPluginManager pluginManager, IRuntimeManager runtimeManager, IProgramControl programControl,
			IStateManager stateManager, IBtLeHrmProvider hrmProvider,
			IDataProvider dataProvider, IJsonSerializer json, IWebSocketReceiver websocket,
			IWebSocketMessageReceiver<UserSettingsChanged> userSettingsChange,
			IWebSocketMessageReceiver<NotificationUserMessage> userNotif,
			IWebSocketMessageReceiver<AppListChange> appListChange,
			ILocalNotifierManager localNotifMgr,
			INSDReceiver nds,
			ILogUploader logUploader)
		{
			_logger = logger;
			_settings = settings;
			_apiService = apiService;
			_dashboardProvider = dashboardProvider;
			_workoutService = workoutService;
			_appTracker = appTracker;
			// The app tracker is subscribed here, at construction, rather than in Start; events
			// that arrive before Start are dropped by the _isStarted check in the handler.
			_appTracker.AppChanged += _appTracker_AppChanged;
			_trackingManager = trackingManager;
			_overlayManager = overlayManager;
			_appUIInterface = appInterface;
			_pathProvider = pathProvider;
			_pluginManager = pluginManager;
			_runtimeManager = runtimeManager;
			_programControl = programControl;
			_stateManager = stateManager;
			_hrmProvider = hrmProvider;
			_appListChange = appListChange;
			_dataProvider = dataProvider;
			_json = json;
			_websocket = websocket;
			_userSettingsChange = userSettingsChange;
			_userNotif = userNotif;
			_localNotifMgr = localNotifMgr;
			_nds = nds;
			_logUploader = logUploader;

			// Notification messages go to the local notifier only when they carry
			// NotificationData; a null message or empty data is dropped without logging.
			_userNotif.MessageReceived += (sender, message) =>
			{
				if(message?.NotificationData != null)
				{
					_localNotifMgr.SendLocalNotification(message.NotificationData);
				}
			};


			_logger.LogInformation($"Constructing core service on PID {System.Diagnostics.Process.GetCurrentProcess().Id}");

			// Each registration sends one message type from the UI channel to its handler. Many
			// handlers return early when Source is "Core", the tag this class puts on most of its
			// own outgoing messages, so the class does not handle its own messages again.
			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.AppStateChange>(_appInterface_AppStateChange);
			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.AppStateRequested>(_appInterface_AppStateRequested);
			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.LoggedOut>(_appInterface_LoggedOut);
			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.LoginWithUserAuth>(_appInterface_LoginWithUserAuth);
			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.LoginWithCustomToken>(_appInterface_LoginWithCustomToken);
			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.SwitchToUser>(_appInterface_SwitchToUser);
			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.UserAuthRequested>(_appInterface_UserAuthRequested);
			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.UserListRequested>(_appInterface_UserListRequested);

			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.HRDeviceListRequested>(_appInterface_HRDeviceListRequested);
			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.HRConnectDevice>(_appInterface_HRConnectRequested);

			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.ViewPositionRequested>(_appInterface_ViewPositionRequested);
			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.StartWorkout>(_appInterface_StartWorkout);
			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.EndWorkout>(_appInterface_EndWorkout);

			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.SetWorkoutMetadata>(_appInterface_SetWorkoutMetadata);

			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.StopServices>(_appInterface_StopServices);
			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.RunServicesAndLogin>(_appInterface_RunServicesAndLogin);

			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.ResumeSystemOverlay>(_appInterface_ResumeOverlay);
			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.PauseSystemOverlay>(_appInterface_PauseOverlay);
			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.ButtonStateRequested>(_appInterface_ButtonStateRequested);

			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.UserPreferencesRequested>(_appInterface_UserPreferencesRequested);
			_userSettingsChange.MessageReceived += _userSettingsChange_MessageReceived;

			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.WidgetAppsRequested>(_appInterface_WidgetAppsRequested);

			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.UploadLogsRequested>(_appInterface_UploadLogsRequested);
			_appUIInterface.RegisterTypeReceiver<BELRORIA.Fit.Core.ActionTypes.ResetCacheRequest>(_appInterface_ResetCacheRequest);

			// State, runtime, heart rate and API events are the main outside triggers besides UI
			// messages; each handler below keeps its own locking and error handling.
			_stateManager.StateChanged += _stateManager_StateChanged;

			_runtimeManager.RuntimeStarted += _runtimeManager_RuntimeStarted;
			_runtimeManager.RuntimeStopped += _runtimeManager_RuntimeStopped;

			_hrmProvider.DeviceDiscovered += _hrmProvider_DeviceDiscovered;
			_hrmProvider.DeviceDisconnected += _hrmProvider_DeviceDisconnected;
			_hrmProvider.HeartRateAvailable += _hrmProvider_HeartRateAvailable;

			_hrmDevices.DeviceListChanged += _hrmDevices_DeviceListChanged;

			_apiService.ApiCredentialsInvalid += _apiService_ApiCredentialsInvalid;
			_apiService.SyncUserList += _apiService_SyncUserList;
			_apiService.UserChanged += _apiService_UserChanged;

			// Each AppListChange message schedules its own delayed fetch, so two messages in quick
			// succession produce two fetches and two WidgetAppsChange messages. The fetch only
			// happens if a user is still logged in when the 1000 ms delay ends.
			_appListChange.MessageReceived += (sender, message) =>
			{
				// need to wait a bit for updated data to get on the server
				Task.Delay(1000).ContinueWith(async t =>
				{
					if(_dataProvider.IsLoggedIn)
					{
						var apps = await _dataProvider.GetUserApps();
						_appUIInterface.SendMessage(new WidgetAppsChange("Core", apps));
					}
				});
			};
		}

		private void _appInterface_ResetCacheRequest(IAppUIInterface sender, ResetCacheRequest e)
		{
			// Requests this class sent itself are ignored; any other source clears the whole data
			// cache.
			if (e.Source == "Core")
				return;
			_dataProvider.DeleteAllCache();
		}

		private void _appInterface_UploadLogsRequested(IAppUIInterface sender, UploadLogsRequested e)
		{
			if (e.Source == "Core")
				return;

			// The argument 7 is passed through as it is. The reply reports false only when the
			// upload task faulted; a task that finished or was cancelled reports true.
			_logUploader.UploadSavedLogFiles(7)
				.ContinueWith(x =>
				{
					if(x.IsFaulted)
					{
						_appUIInterface.SendMessage(new UploadLogsResponse("Core", false));
					}
					else
					{
						_appUIInterface.SendMessage(new UploadLogsResponse("Core", true));
					}
				});
		}

		private void _appInterface_SetWorkoutMetadata(IAppUIInterface sender, SetWorkoutMetadata e)
		{
			// The null-conditional call turns the request into a no-op when no workout service is
			// available.
			_workoutService?.SetWorkoutMetadata(e.Metadata);
		}

		private async void _apiService_UserChanged(object sender, UserAuth e)
		{
			// A null user means nobody is logged in, and nothing is pushed. Preferences and apps
			// are fetched in one try block, so a failure while fetching preferences also skips the
			// apps message.
			if(e != null)
			{
				try
				{
					_appUIInterface.SendMessage(new UserPreferencesChange("Core", await _dataProvider.GetUserPreferences(false)));
					var apps = await _dataProvider.GetUserApps();
					_appUIInterface.SendMessage(new WidgetAppsChange("Core", apps));
				}
				catch(Exception ex)
				{
					_logger.LogError(ex, "Exception sending new user apps to app interface");
				}
			}

		}

		private async void _appInterface_WidgetAppsRequested(IAppUIInterface sender, WidgetAppsRequested e)
		{
			if (e.Source == "Core")
				return;
			// When no user is logged in the request gets no reply at all.
			if(_dataProvider.IsLoggedIn)
			{
				var apps = await _dataProvider.GetUserApps();
				_appUIInterface.SendMessage(new WidgetAppsChange("Core", apps));
			}
		}

		private void _userSettingsChange_MessageReceived(object sender, UserSettingsChanged e)
		{
			if(e?.NewSettings != null)
			{
				// Settings are forwarded only for the logged-in user. When nobody is logged in,
				// the right side is null, so only a message whose Uid is also null gets through.
				if (e.Uid == _apiService.UserAuth?.LocalId)
				{
					_appUIInterface.SendMessage(new UserPreferencesChange("Core", e.NewSettings));
				}
			}
		}

		private void _appInterface_PauseOverlay(IAppUIInterface sender, PauseSystemOverlay e)
		{
			// Pausing only hides the overlay. Tracking and the workout keep running, and Resume
			// re-enables the overlay with the current settings.
			_overlayManager.DisableOverlay(false);
		}

		private void _appInterface_ResumeOverlay(IAppUIInterface sender, ResumeSystemOverlay e)
		{
			_overlayManager.EnableOverlay(GetOverlaySettings());
		}

		private void _apiService_SyncUserList(object sender, EventArgs e)
		{
			_appUIInterface.SendMessage(new SyncUserList("Core", _apiService.UserAccountList));
		}

		private void _apiService_ApiCredentialsInvalid(object sender, EventArgs e)
		{
			// The stored userAuth is deleted so DoLoginFromSetting will not try the rejected
			// credentials again. ShowLogin then opens the dashboard and syncs the user list. The
			// overlay is re-enabled because, when no overlaySettings are saved, the default
			// OverlayMode depends on whether a user is logged in.
			_apiService.LogOut();
			_settings.DeleteSetting("userAuth");
			ShowLogin();
			_workoutService.RefreshBelroriaProfile(false).Wait();
			if (GetAppState().TrackingEnabled)
			{
				_overlayManager.EnableOverlay(GetOverlaySettings());
			}
		}

		private async void _appInterface_EndWorkout(IAppUIInterface sender, EndWorkout e)
		{
			_logger.LogInformation($"EndWorkout received from app interface");
			// Queues behind any other workout change, so an end request cannot overlap a start
			// that is still running.
			await _workoutActionSemaphore.WaitAsync();
			try
			{
				if (_workoutService.IsWorkoutInProgress)
				{
					_logger.LogInformation($"App interface ending current workout for game ID {_workoutService.CurrentGameDocument?.GameID}");
					await _workoutService.EndWorkout();
				}
				else
				{
					_logger.LogWarning($"EndWorkout received from app interface, but there's no workout in progress.");
				}
			}
			catch(Exception ex)
			{
				_logger.LogError(ex, "Error occurred while handling app interface end workout");
			}
			finally
			{
				_workoutActionSemaphore.Release();
			}
		}

		private async void _appInterface_StartWorkout(IAppUIInterface sender, StartWorkout e)
		{
			//bypasses the game id blacklist because it's been requested

			if (!_isStarted)
				return;

			// A request needs either a game ID or an identifier; a message with no
			// StartWorkoutInfo fails both checks and returns here.
			if (string.IsNullOrWhiteSpace(e.StartWorkoutInfo?.AppInfo?.GameID))
			{
				if (string.IsNullOrWhiteSpace(e.StartWorkoutInfo?.Identifier))
				{
					_logger.LogError("StartWorkout called from app interface, but neither a game ID or identifier was provided!");
					return;
				}
			}

			_logger.LogInformation($"StartWorkout received from app interface, {e.StartWorkoutInfo?.AppInfo?.ApplicationName} ({e.StartWorkoutInfo?.AppInfo?.GameID})," +
				$" identifier: {e.StartWorkoutInfo?.Identifier}");

			// From here on, every return still releases the semaphore through the finally block.
			await _workoutActionSemaphore.WaitAsync();
			try
			{
				var workout = default(Workout);
				// The current workout is read before anything is ended, so its app info can be
				// reused when the request names no game.
				if(_workoutService.IsWorkoutInProgress)
				{
					workout = _workoutService.UpdateAndGetCurrentWorkout();
				}
				if(e.StartWorkoutInfo.AppInfo == null && workout == null)
				{
					_logger.LogError("No app info came in with StartWorkout and there is no workout in progress to copy from, aborting.");
					return;
				}

				TrackedAppInfo appInfo;
				// Example: a workout for game "g" is running and a request comes in with
				// identifier "i" and no app info; appInfo becomes "g"'s, the "g" workout is ended
				// and a new one starts for "g" with identifier "i". A GameID of "" is not null, so
				// that request keeps its own app info and then fails the check below.
				if (e.StartWorkoutInfo.AppInfo?.GameID == null && workout?.AppInfo != null)
				{
					_logger.LogInformation("No game ID came in with StartWorkout, will use the current workout's app info");
					appInfo = workout.AppInfo;
				}
				else
				{
					appInfo = e.StartWorkoutInfo.AppInfo;
				}

				if(string.IsNullOrWhiteSpace(appInfo?.GameID))
				{
					_logger.LogError("Received StartWorkout from app interface, but GameID is empty!");
					return;
				}

				// Any workout still running is always ended first, even when it is for the same
				// game as the request, so each request starts a fresh workout.
				if (_workoutService.IsWorkoutInProgress)
				{
					_logger.LogInformation("StartWorkout called from app interface, but there's a current workout in progress that wasn't ended.  It will be ended.");
					_logger.LogInformation($"Ending current workout for game ID {_workoutService.CurrentGameDocument?.GameID}");
					await _workoutService.EndWorkout();
				}
				_logger.LogInformation($"Starting workout for game ID {appInfo.GameID}");
				await _workoutService.StartWorkout(appInfo, e.StartWorkoutInfo.Identifier);

				if(GetOverlaySettings().ShowStartApp)
				{
					var appName = _workoutService.CurrentGameDocument?.GameName;
					workout = _workoutService.UpdateAndGetCurrentWorkout();
					if(!string.IsNullOrWhiteSpace(workout?.Identifier))
					{
						appName = workout?.Identifier;
					}
					if(string.IsNullOrWhiteSpace(appName))
					{
						appName = e.StartWorkoutInfo.AppInfo.GameID;
					}
					if(appName == e.StartWorkoutInfo?.AppInfo?.GameID && 
						!string.IsNullOrWhiteSpace(e.StartWorkoutInfo.AppInfo.ApplicationName))
					{
						appName = e.StartWorkoutInfo.AppInfo.ApplicationName;
					}
				}
			}
			catch(Exception ex)
			{
				_logger.LogError(ex, "Error occurred while handling app interface start workout");
			}
			finally
			{
				_workoutActionSemaphore.Release();
			}
		}

		private void _appInterface_ViewPositionRequested(IAppUIInterface sender, ViewPositionRequested e)
		{
			// Captures where the headset is looking, so the UI can place the overlay in the
			// current view.
			var sample = _trackingManager.GetTrackingSample();

			if (!sample.HMD.IsValid())
			{
				_logger.LogError("App interface requested view position, but it didn't have a valid HMD sample");
				return;
			}

			// Example: an HMD yaw of euler.Y = 30 gives Yaw = 330, and Pitch copies euler.X
			// unchanged. The other overlay fields keep the defaults of a new OverlaySettings
			// object; nothing here is saved, and the values only go to the UI.
			var euler = sample.HMD.Orientation.ToEuler();

			var overlaySettings = new OverlaySettings()
			{
				Yaw = 360 - euler.Y,
				Pitch = euler.X,
			};

			_logger.LogInformation($"Sending view positioning to app UI");
			_appUIInterface.SendMessage(new ViewPositionStateChange("Core", overlaySettings));
		}

		private async void _appInterface_HRConnectRequested(IAppUIInterface sender, HRConnectDevice e)
		{
			// Only devices already found by a scan can be connected; IDs are compared exactly.
			var device = _hrmDevices.Devices.FirstOrDefault(x => x.Identifier == e.DeviceID);

			if(device == null)
			{
				_logger.LogError($"Tried to connect to ID {e.DeviceID} however a device was not found in the list!");
				return;
			}

			if(e.DeviceID == _hrmProvider.ConnectedDeviceId)
			{
				_logger.LogWarning($"Device {e.DeviceID} is already connected, but requested to connect again! Ignoring it!");
				return;
			}

			// The current device is disconnected first, so that at most one heart rate monitor
			// stays connected.
			await _hrmProvider.DisconnectAsync();
			if (await ConnectDevice(device))
			{
				// The ID is saved only after a successful connect; from then on, discovery
				// connects only to this device and CheckStatus disconnects any other one.
				_settings.SaveSetting("bluetoothHeartRate.deviceId", device.Identifier);
			}
		}

		private void _appInterface_HRDeviceListRequested(IAppUIInterface sender, HRDeviceListRequested e)
		{
			// Builds the same display list as _hrmDevices_DeviceListChanged, with identifier and
			// name only; one answers a request and the other pushes changes.
			_appUIInterface.SendMessage(new HRDeviceListUpdated("Core", _hrmDevices.Devices.Select(s => new BleDeviceDisplay()
						{
							Identifier = s.Identifier,
							Name = s.Name
			}).ToList()));
		}

		private void _hrmDevices_DeviceListChanged(object sender, EventArgs e)
		{
			_appUIInterface.SendMessage(new HRDeviceListUpdated("Core", _hrmDevices.Devices.Select(s => new BleDeviceDisplay()
			{
				Identifier = s.Identifier,
				Name = s.Name
			}).ToList()));
		}

		private async Task<bool> ConnectDevice(IBtLeDevice device)
		{
			try
			{
				// The scan is stopped before connecting and is not restarted here; CheckStatus
				// restarts it if the device ends up disconnected.
				await _hrmProvider.StopDeviceScan();
				await _hrmProvider.ConnectDeviceAsync(device);

				// Success is read from the provider's IsConnected after the connect call, not from
				// the call itself.
				var connected = _hrmProvider.IsConnected;

				if (!connected)
				{
					_logger.LogError($"Failed to connect to HRM with id {device.Identifier}");
				}
				else
				{
					_logger.LogInformation($"Connected to HRM with device id {device.Identifier}, stopping scan.");
				}

				if (connected)
				{
					_appUIInterface.SendMessage(new HRDeviceConnected("Core", new BleDeviceDisplay() { Identifier = device.Identifier, Name = device.Name }));
				}
				return connected;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Exception trying to connect device");
				return false;
			}
		}

		private void _hrmProvider_HeartRateAvailable(object sender, BELRORIA.Fit.Core.Models.HrmResult e)
		{
			_lastHR = e;
			_logger.LogInformation($"Got heart rate: {e.HeartRate}");
		}

		private void _hrmProvider_DeviceDisconnected(object sender, IBtLeDevice e)
		{
			_logger.LogInformation($"HRM disconnected");
		}

		private async void _hrmProvider_DeviceDiscovered(object sender, IBtLeDevice e)
		{
			// Every discovered device is added to the list, even one that is skipped, so the UI
			// can still offer it.
			_hrmDevices.AddDevice(e);

			_logger.LogInformation($"HRM device was discovered, id: {e.Identifier}, name: {e.Name}");
			try
			{
				var selDeviceId = _settings.GetSetting<string>("bluetoothHeartRate.deviceId", null);
				// Example: with "A" saved, discovering "B" only lists it; discovering "A"
				// connects. With no saved ID, the first device discovered is connected, and
				// ConnectDevice stops the scan so later devices are not found until the next scan.
				if(!string.IsNullOrWhiteSpace(selDeviceId) && e.Identifier != selDeviceId)
				{
					_logger.LogInformation($"HRM device ID {e.Identifier} did not match the selected device {selDeviceId}, skipping it");
					return;
				}
				await ConnectDevice(e);
			}
			catch(Exception ex)
			{
				_logger.LogError(ex, "Exception handling device discovery");
			}
		}


		protected virtual void _runtimeManager_RuntimeStopped(object sender, VRSystemType e)
		{
			_logger.LogInformation($"Runtime {e} has stopped");

			// Stop events for a runtime other than the current one are only logged, and the
			// selection is left as it is.
			if (e != _currentRuntime)
			{
				_logger.LogWarning($"Runtime {e} is stopping but the current runtime is {_currentRuntime}");
				return;
			}

			_currentRuntime = VRSystemType.Unknown;

			if (!_runtimeManager.AnyRuntimesActive)
			{
				_logger.LogInformation($"No runtimes are active, stopping tracking and ending VR tracking mode");
				// With no runtime left, tracking and the overlay are stopped, and the thread
				// blocks until the plugins' VREnd task finishes.
				StopTrackingStuff();

				_pluginManager.VREnd().Wait();
			}
			else
			{
				// Another runtime is still active, so the service switches to it; SetRuntime
				// re-evaluates standby, login and tracking for that runtime.
				var firstRuntime = _runtimeManager.FirstActiveRuntimeOrDefault();
				_logger.LogInformation($"There's another runtime active: {firstRuntime.SystemType}");
				//shouldn't happen, but just sanity check here
				if (firstRuntime.SystemType == e)
				{
					_logger.LogError("The runtime ending was returned as the active runtime, big error!");
					return;
				}

				//there's another runtime still active we can trigger switching to
				SetRuntime(firstRuntime.SystemType);
			}

		}

		private async void _runtimeManager_RuntimeStarted(object sender, VRSystemType e)
		{
			// Login is tried from the stored credentials before reloading a workout, so a reloaded
			// workout belongs to the stored user when that login succeeds.
			if(!_workoutService.IsLoggedIn)
			{
				await DoLoginFromSetting();
			}

			try
			{
				// didReload first means "no workout is in progress"; it then holds the result of
				// reloading the cached workout. A workout that is already running is never
				// replaced by the cached one.
				var didReload = !_workoutService.IsWorkoutInProgress;
				if (didReload)
				{
					didReload = await _workoutService.ReloadCachedWorkout();
				}
				if (didReload)
				{
					var w = _workoutService.UpdateAndGetCurrentWorkout();
					if (w?.AppInfo == null)
					{
						_logger.LogError("RuntimeStarted: workout was reloaded but its appinfo is null!");
					}
					else if (string.IsNullOrWhiteSpace(w?.AppInfo?.GameID))
					{
						_logger.LogError("RuntimeStarted: workout was reloaded but its gameid is empty!");
					}
					else
					{
						// The app tracker is given the reloaded workout's app before it starts, so
						// it knows which app the resumed workout belongs to.
						_appTracker.SetLastApp(w.AppInfo);
						_logger.LogInformation("Workout was resumed");
					}
				}
				else
				{
					_logger.LogInformation("There was no workout to resume");
				}
			}
			catch(Exception ex)
			{
				_logger.LogError(ex, "Unexpected exception in RuntimeStarted!");
			}
			
			// The blacklist and the app tracker are refreshed on every runtime start, even when
			// this runtime does not become the current one.
			_gameIDBlacklist = await _dataProvider.GetBlacklistedGameIDs();

			_appTracker.Start();

			_logger.LogInformation($"Runtime {e} has started");

			// Example: current Unknown and e = X selects X; current X and e = Y only logs and
			// keeps X; current X and e = X does nothing further.
			if (_currentRuntime != VRSystemType.Unknown && _currentRuntime != e)
			{
				_logger.LogInformation($"Runtime {e} has started but another runtime {_currentRuntime} is believed to be running.  Not doing anything.");
			}
			else
			{
				if (_currentRuntime != e)
				{
					SetRuntime(e);
				}
			}
		}

		/// <summary>
		/// True only after SuspendTracking has stopped tracking, the workout service and the heart
		/// rate monitor; ResumeTracking clears it.
		/// </summary>
		private bool _trackingSuspended = false;
		/// <summary>
		/// Suspend and resume take this with Wait(0), so a call that finds it held does nothing at
		/// all rather than waiting. CheckStatus later compares _currentState with
		/// _trackingSuspended to catch a transition that was skipped.
		/// </summary>
		private SemaphoreSlim _trackingSuspendMutex = new SemaphoreSlim(1, 1);
		private async Task SuspendTracking()
		{
			if(_trackingSuspendMutex.Wait(0))
			{
				try
				{
					// The flag makes a repeated suspend a no-op once everything has been stopped.
					if (!_trackingSuspended)
					{
						_logger.LogInformation($"Stopping tracking and workout background upload");
						_trackingManager.StopTracking();
						_workoutService.Stop();
						_trackingSuspended = true;

						_logger.LogInformation("App has suspended, stopping device scan");
						_hrmProvider.StopDeviceScan();
						_logger.LogInformation("App has suspended, disconnecting device");
						_hrmProvider.DisconnectAsync();
					}
				}
				finally
				{
					_trackingSuspendMutex.Release();
				}
			}
		}

		private async Task ResumeTracking()
		{
			if(_trackingSuspendMutex.Wait(0))
			{
				try
				{
					if (_trackingSuspended)
					{
						// The flag is cleared first, so if anything below throws, a later
						// CheckStatus will not try to resume again.
						_trackingSuspended = false;

						// A workout in progress is resumed before tracking restarts.
						if(_workoutService.IsWorkoutInProgress)
						{
							await _workoutService.ResumeOrRestartCurrentWorkout();
						}

						_logger.LogInformation($"Starting tracking and workout background upload");
						try
						{
							_trackingManager.StartTracking();
						}
						catch (Exception ex)
						{
							// A tracking start failure is only logged, so the workout service
							// still starts below.
							_logger.LogError("Exception calling trying to resume tracking!", ex);
						}
						_workoutService.Start();
					}
				}
				finally
				{
					_trackingSuspendMutex.Release();
				}
			}
		}

		/// <summary>
		/// Starts as Resume, and incoming Suspend and Resume events are compared with it, so only
		/// real transitions act; repeated events of the same kind are ignored.
		/// </summary>
		private TrackingStateType _currentState = TrackingStateType.Resume;
		private DateTime _lastSuspendSaveTime;
		private async void _stateManager_StateChanged(object sender, TrackingStateChange e)
		{
			// State changes share the workout gate, so a suspend save cannot overlap a start or
			// end of a workout.
			await _workoutActionSemaphore.WaitAsync();
			try
			{
				switch (e.State)
				{
					case TrackingStateType.ShuttingDown:
						// ShuttingDown is not compared with the current state, so every shutdown
						// event ends any running workout and disconnects the heart rate monitor
						// again.
						_currentState = TrackingStateType.ShuttingDown;

						if (_workoutService.IsWorkoutInProgress)
						{
							await _workoutService.EndWorkout();
						}

						await _hrmProvider.StopDeviceScan();
						await _hrmProvider.DisconnectAsync();
						break;
					case TrackingStateType.Suspend:

						_logger.LogInformation("Got Suspend message in StateChange");
						if (_currentState != TrackingStateType.Suspend)
						{
							_logger.LogInformation("Current state isn't suspend...");
							_currentState = TrackingStateType.Suspend;

							// Suspends less than 30 seconds after the last one that saved the
							// workout only suspend, without another UpdateWorkout. For example, a
							// save at t=0 s and a suspend at t=20 s gives 20 < 30, so it is
							// skipped; one at t=45 s saves again. _lastSuspendSaveTime starts
							// at DateTime.MinValue, so the first suspend always saves.
							if ((DateTime.Now - _lastSuspendSaveTime).TotalSeconds < 30)
							{
								_logger.LogWarning("Suspend is being called way too often, not updating in progress workout to save the API");
							}
							else
							{
								if(_workoutService.IsWorkoutInProgress)
								{
									await _workoutService.UpdateWorkout(false);
								}
								_lastSuspendSaveTime = DateTime.Now;
							}

							_logger.LogInformation($"Suspending tracking");
							// Suspending happens whether or not the workout was saved above, and
							// the semaphore is already held while it runs.
							await SuspendTracking();
						}
						break;
					case TrackingStateType.Resume:
						_logger.LogInformation("Got Resume message in StateChange");
						if (_currentState != TrackingStateType.Resume)
						{
							_logger.LogInformation("Current state is not resume...");
							_currentState = TrackingStateType.Resume;

							_logger.LogInformation($"Resuming tracking");
							// ResumeTracking only acts if tracking was actually suspended, and it
							// resumes the workout before tracking.
							await ResumeTracking();
						}
						break;
				}
			}
			catch(Exception ex)
			{
				_logger.LogError(ex, "Error occured during tracking state changed event");
			}
			finally
			{
				_workoutActionSemaphore.Release();
			}
		}

		private async void _appInterface_UserPreferencesRequested(IAppUIInterface sender, UserPreferencesRequested e)
		{
			try
			{
				if (e.Source == "Core")
					return;
				// The UI gets a reply only when a user is logged in and preferences came back
				// non-null.
				if (_dataProvider.IsLoggedIn)
				{
					var prefs = await _dataProvider.GetUserPreferences(false);
					if (prefs != null)
					{
						_appUIInterface.SendMessage(new UserPreferencesChange("Core", prefs));
					}
				}
			}
			catch(Exception ex)
			{
				_logger.LogError(ex, "Exception handking UserPreferencesRequested message");
			}
		}


		//this will be overriden
		protected virtual void _appInterface_ButtonStateRequested(IAppUIInterface sender, ButtonStateRequested e)
		{
			// _buttons stays null until SetRuntime gets a button state provider for a runtime, so
			// requests before that get no reply.
			_logger.LogInformation("Button state requested in corse service from app interface");

			if (e.Source == "Core")
				return;
			if (_buttons != null)
			{
				_appUIInterface.SendMessage(new ButtonStateResponse("Core", _buttons.GetButtonState()));
			}
		}

		private async void _appInterface_UserAuthRequested(IAppUIInterface sender, UserAuthRequested e)
		{
			// When nobody is logged in the request gets no reply.
			if (_apiService.IsLoggedIn)
			{
				try
				{
					// The token call runs before the reply is sent, so a failure here leaves the
					// reply to the catch branches; only a network exception with auth still
					// present sends one.
					await _apiService.GetActiveIdToken();
					_appUIInterface.SendMessage(new LoginWithUserAuth("Core", _apiService.UserAuth));
				}
				catch (BelroriaApiNetworkException ex)
				{
					//this could either include true networking exceptions, OR it could be from a timeout in a race against a
					//query for the host
					//to deal with not having enough values to differentiate between these, we will manually check if we're still
					//logged in
					if(_apiService.IsLoggedIn)
					{
						//it's likely a timeout, continue to send the userauth that exists to start the client offline
						_logger.LogWarning("Network exception trying to get active id token but the API still has userauth.  This will most likely start the user offline.");
						_appUIInterface.SendMessage(new LoginWithUserAuth("Core", _apiService.UserAuth));
					}
					// After the offline fallback, the network exception is logged.
					_logger.LogError(ex, "Network exception trying to respond to user auth request from UI.");
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "Exception trying to respond to user auth request from UI.");
				}
			}
		}

		private void _appInterface_UserListRequested(IAppUIInterface sender, UserListRequested e)
		{
			// Requests sent by this class get no reply.
			if (e.Source != "Core")
				_appUIInterface.SendMessage(new SyncUserList("Core", _apiService.UserAccountList));
		}

		private void _appInterface_SwitchToUser(IAppUIInterface sender, SwitchToUser e)
		{
			#region error checking
			if (_apiService == null)
			{
				_logger.LogWarning("Switch to user called but api service is null");
				return;
			}
			if (_apiService.UserAccountList == null)
			{
				_logger.LogWarning("Switch to user called, but there is no user account list");
				return;
			}
			if (e == null)
			{
				_logger.LogWarning("Switch to user called, but event is null");
				return;
			}
			if (e?.Source == null)
			{
				_logger.LogWarning("Switch to user called, but source is null");
				return;
			}
			if (e?.User == null)
			{
				_logger.LogWarning("Switch to user called, but args is null");
				return;
			}
			if (e.User.LocalId == null)
			{
				_logger.LogWarning("Switch to user called, but args.localid is null");
				return;
			}
			#endregion
			// Matching ignores case, and accounts that are null are logged and skipped.
			foreach (var acc in _apiService.UserAccountList)
			{
				if (acc == null)
				{
					_logger.LogWarning($"userauth in useraccountlist is null");
				}
				else if (acc.LocalId.ToLower() == e.User.LocalId.ToLower())
				{
					// Choosing the user who is already logged in breaks out of the loop, so the
					// "not found" error below is logged for that case too.
					if (acc.LocalId.ToLower() == (_apiService.UserAuth?.LocalId ?? "").ToLower())
					{
						_logger.LogInformation($"User {acc?.LocalId} is already logged in and cannot be switched to!");
						break;
					}
					else
					{
						_logger.LogInformation($"Attempting to switch to user {acc?.LocalId}");
						// The switch is done by sending LoginWithUserAuth with the request's own
						// Source rather than "Core", so _appInterface_LoginWithUserAuth does not
						// ignore it and performs the login.
						_appUIInterface.SendMessage(new LoginWithUserAuth(e.Source, acc));
						return;
					}
				}
			}
			_logger.LogError($"Failed to switch to user {e?.User.LocalId}! User not found!");
		}

		private void _appInterface_LoginWithCustomToken(IAppUIInterface sender, LoginWithCustomToken e)
		{
			if (e.Source != "Core")
			{
				if (string.IsNullOrEmpty(e.CustomToken))
				{
					_logger.LogError("Service got a null customToken from LoginWithCustomToken!");
					return;
				}
				// The cache of the previous user is cleared before the new login, so that user's
				// data does not show up for the new one.
				if(_apiService.IsLoggedIn)
				{
					_dataProvider.DeleteAllCache();
				}
				// Blocks the handler thread until the API login finishes; the user auth is saved
				// and sent to the UI only if the login succeeded.
				_apiService.LoginWithCustomToken(e.CustomToken).Wait();
				if (_apiService.IsLoggedIn)
				{
					_settings.SaveSetting("userAuth", _apiService.UserAuth);
					_appUIInterface.SendMessage(new LoginWithUserAuth("Core", _apiService.UserAuth));
				}
				_workoutService.RefreshBelroriaProfile(false).Wait();
				if (GetAppState().TrackingEnabled)
				{
					_overlayManager.EnableOverlay(GetOverlaySettings());
				}
			}
			// The user list is synced for every request, including those sent by this class.
			_appUIInterface.SendMessage(new SyncUserList("Core", _apiService.UserAccountList));
		}

		private void _appInterface_LoginWithUserAuth(IAppUIInterface sender, LoginWithUserAuth e)
		{
			StartWorkoutInfo workoutInfo = null;
			if (e.Source != "Core")
			{
				if (e.UserAuth?.RefreshToken == null)
				{
					_logger.LogError("Service got a null RefreshToken from LoginWithUserAuth!");
					return;
				}
				if (_apiService.IsLoggedIn)
				{
					// Logging in again as the same user only refreshes the profile and returns,
					// with no cache clear, no login and no user list sync.
					if (_apiService.UserAuth.LocalId == e.UserAuth.LocalId)
					{
						_logger.LogInformation($"API is already logged in with the same ID, will refresh profile");
						_workoutService.RefreshBelroriaProfile(true).Wait();
						return;
					}
					else
					{
						if (_workoutService.IsWorkoutInProgress)
						{
							//end the current workout and copy the state
							_logger.LogInformation("Workout in progress during user switch. Ending Workout...");
							// Before a different user takes over, the running workout's app info
							// and identifier are copied and the workout is ended under the old
							// account.
							var workout = _workoutService.UpdateAndGetCurrentWorkout();
							workoutInfo = new StartWorkoutInfo();
							workoutInfo.AppInfo = workout.AppInfo;
							workoutInfo.Identifier = workout.Identifier;
							_workoutService.EndWorkout().Wait();
						}
					}
					// The cache is cleared whenever another user was logged in, whether or not a
					// workout was running.
					_dataProvider.DeleteAllCache();
				}
				_apiService.LoginWithRefreshToken(e.UserAuth).Wait();
				if (_apiService.IsLoggedIn)
				{
					_settings.SaveSetting("userAuth", _apiService.UserAuth);
				}
				_workoutService.RefreshBelroriaProfile(false).Wait();
				if (GetAppState().TrackingEnabled)
				{
					_overlayManager.EnableOverlay(GetOverlaySettings());
				}
			}
			_appUIInterface.SendMessage(new SyncUserList("Core", _apiService.UserAccountList));
			// Example: a workout for game "g" runs when user B logs in; it is ended above, and
			// here a StartWorkout message tagged "Core" is sent. The StartWorkout handler does not
			// filter on Source, so it starts "g" again for B, provided the service has been
			// started.
			if (!_workoutService.IsWorkoutInProgress && workoutInfo != null)
			{
				_logger.LogInformation("Resuming Workout for New User");
				_appUIInterface.SendMessage(new StartWorkout("Core", workoutInfo));
			}
		}

		private void _appInterface_LoggedOut(IAppUIInterface sender, LoggedOut e)
		{
			if (e.Source != "Core")
			{
				// Logging out clears the API session first and then syncs the user list, so the UI
				// sees the account list as it is after logout.
				_apiService.LogOut();
				_appUIInterface.SendMessage(new SyncUserList("Core", _apiService.UserAccountList));

				_settings.DeleteSetting("userAuth");
				// The stored auth and the cache are removed, so no later start or runtime change
				// logs the user back in automatically.
				_dataProvider.DeleteAllCache();
				_workoutService.RefreshBelroriaProfile(false).Wait();
				if (GetAppState().TrackingEnabled)
				{
					_overlayManager.EnableOverlay(GetOverlaySettings());
				}
			}
		}

		private void _appInterface_AppStateRequested(IAppUIInterface sender, BELRORIA.Fit.Core.ActionTypes.AppStateRequested e)
		{
			if (e.Source == "Core")
				return;
			_appUIInterface.SendMessage(new BELRORIA.Fit.Core.ActionTypes.AppStateChange("Core", GetAppState()));
		}

		private AppState GetAppState()
		{
			// Built from settings on every call; tracking counts as enabled when no enableTracking
			// setting exists.
			return new AppState()
			{
				TrackingEnabled = _settings.GetSetting<bool>("enableTracking", true),
				OverlaySettings = GetOverlaySettings()
			};
		}

		private void SetAppState(AppState state)
		{
			_settings.SaveSetting("enableTracking", state.TrackingEnabled);

			// A state without overlay settings keeps the saved ones.
			if(state.OverlaySettings != null)
			{
				_settings.SaveSetting("overlaySettings", state.OverlaySettings);
			}

			if(state.TrackingEnabled)
			{
				_logger.LogInformation($"reconfiguring overlay with new settings: {_json.SerializeObject(GetOverlaySettings().TriggerButtonState)}");
				_overlayManager.EnableOverlay(GetOverlaySettings());
			}

			// CheckStatus then starts or stops the tracker, overlay and heart rate monitor to
			// match the new enableTracking value.
			CheckStatus();
		}

		private void _appInterface_AppStateChange(IAppUIInterface sender, BELRORIA.Fit.Core.ActionTypes.AppStateChange e)
		{
			if (e.Source == "Core")
				return;
			SetAppState(e.AppState);
		}

		private bool IsGameIDBlacklisted(string gameId)
		{
			// Callers here only pass non-empty game IDs; the ID is lowercased before the lookup.
			return _gameIDBlacklist.Contains(gameId.ToLower());
		}

		private async void _appTracker_AppChanged(object sender, AppTrackerEventArgs e)
		{
			if (!_isStarted)
				return;

			_logger.LogInformation($"App changed, {e.AppInfo.ApplicationName} ({e.AppInfo.GameID}): {e.EventType}");

			await _workoutActionSemaphore.WaitAsync();

			try
			{
				// Example: a workout for "a" is running and "a" launches again; the workout is
				// kept and the handler returns, with finally releasing the semaphore.
				if (e.EventType == AppTrackerEventType.AppLaunched && _workoutService.IsWorkoutInProgress)
				{
					_logger.LogInformation("App is starting, but there's a current workout in progress that wasn't ended.");
					var w = _workoutService.UpdateAndGetCurrentWorkout();
					if(e.AppInfo.GameID == w?.GameID)
					{
						return;
					}
				}

				// Any other event, whether a different app launching or a non-launch event, ends
				// the running workout.
				if (_workoutService.IsWorkoutInProgress)
				{
					_logger.LogInformation($"Ending current workout for game ID {_workoutService?.CurrentGameDocument?.GameID}");
					await _workoutService.EndWorkout();
				}
				// Only launches start a workout, and only for a non-empty game ID that is not on
				// the blacklist. Example: "a" running, "b" launched: "a" ends and "b" starts.
				if (e.EventType == AppTrackerEventType.AppLaunched)
				{
					if(string.IsNullOrEmpty(e.AppInfo.GameID))
					{
						_logger.LogWarning($"Game ID is null or empty with appinfo {(e.AppInfo == null ? "null appinfo" : _json.SerializeObject( e.AppInfo))}");
					}
					else
					{
						if (!IsGameIDBlacklisted(e.AppInfo.GameID))
						{
							_logger.LogInformation($"Starting workout for game ID {e.AppInfo.GameID}");
							await _workoutService.StartWorkout(e.AppInfo, null);
						}
						else
						{
							_logger.LogInformation($"Game ID {e.AppInfo.GameID} is blacklisted and won't be tracked");
						}
					}
				}
			}
			catch(Exception ex)
			{
				_logger.LogError(ex, "Error occurred while tracking app change event");
			}
			finally
			{
				_workoutActionSemaphore.Release();
			}
		}

		private async void _appInterface_RunServicesAndLogin(IAppUIInterface sender, RunServicesAndLogin e)
		{
			// Run and stop requests share this lock, so a stop cannot run in the middle of a login
			// started here.
			await _runServicesLock.WaitAsync();
			try
			{
				if (e.Source == "Core")
					return;
				OnRunServices?.Invoke(this, new EventArgs());
				if(_apiService.IsLoggedIn)
				{
					_dataProvider.DeleteAllCache();
				}
				// The settings provider is put into read-only mode while services run this way;
				// StopServices turns it off again.
				_settings.ReadOnly = true;
				try
				{
					// A failed or throwing login is logged by the inner catch; in that case the
					// user list sync below is skipped.
					await _apiService.LoginWithCustomToken(e.CustomToken);
					if (_apiService.IsLoggedIn)
					{
						_appUIInterface.SendMessage(new LoginWithUserAuth("Core", _apiService.UserAuth));
						// The profile refresh blocks the handler thread even though the login
						// above was awaited.
						_workoutService.RefreshBelroriaProfile(true).Wait();
						if (GetAppState().TrackingEnabled)
						{
							_overlayManager.EnableOverlay(GetOverlaySettings());
						}
					}
					_appUIInterface.SendMessage(new SyncUserList("Core", _apiService.UserAccountList));
				}
				catch(Exception ex)
				{
					_logger.LogError(ex, "An exception occurred while trying to sign in with custom token!");
				}
			}
			catch(Exception ex)
			{
				_logger.LogError(ex, "An exception occurred in RunServicesAndLogin");
			}
			finally
			{
				_runServicesLock.Release();
			}
		}

		/// <summary>
		/// Single-slot lock that queues RunServicesAndLogin and StopServices one at a time.
		/// </summary>
		private SemaphoreSlim _runServicesLock = new SemaphoreSlim(1, 1);
		private async void _appInterface_StopServices(IAppUIInterface sender, StopServices e)
		{
			await _runServicesLock.WaitAsync();
			try
			{
				try
				{
					_logger.LogInformation("Initiating service shutdown!");

					// Stop is called with both flags false, so a running workout is updated rather
					// than ended, and the overlay is not disabled immediately.
					await Stop(false, false);
				}
				catch(Exception ex)
				{
					_logger.LogError(ex, "Exception while trying to stop services! EventSource: " + e.Source);
				}

				// LoggedOut carries the request's Source, so _appInterface_LoggedOut performs the
				// logout unless the stop request itself came from "Core".
				if (_apiService.IsLoggedIn)
				{
					_logger.LogInformation("Raising logout");
					_appUIInterface.SendMessage(new LoggedOut(e.Source));
				}
				// Read-only mode and the overlay are reset even if Stop threw above.
				_settings.ReadOnly = false;
				_logger.LogInformation("Hiding overlay");

				_overlayManager.DisableOverlay(false);
				OnStopServices?.Invoke(this, new EventArgs());
			}
			catch(Exception ex)
			{
				_logger.LogError(ex, "An exception occurred in RunServicesAndLogin");
			}
			finally
			{
				_runServicesLock.Release();
			}
		}

		public void Start()
		{
			// The flag is set first, so handlers, CheckStatus and the delayed login see the
			// service as running.
			_isStarted = true;

			_logger.LogInformation("Starting plugins");
			_pluginManager.Start();

			_logger.LogDebug("Starting runtime manager...");
			_runtimeManager.Start();

			// Login and the app tracker wait 5000 ms and then run only if the service was not
			// stopped in the meantime; RuntimeStarted can start the app tracker sooner.
			Task.Delay(5000).ContinueWith(async x =>
			{
				if(_isStarted)
				{
					if (!_workoutService.IsLoggedIn)
					{
						await DoLoginFromSetting();
					}

					_logger.LogDebug("Starting app tracker...");
					_appTracker.Start();
				}
			});

			_workoutService.Start();
			_websocket.Start();
			_nds.Start();

			//just a safety check
			CheckStatus();
		}

		private async Task DoLoginFromSetting()
		{
			// Does nothing when no credentials are stored.
			var stored = _settings.GetSetting<UserAuth>("userAuth", null);
			if (stored != null)
			{
				try
				{
					_logger.LogDebug("Got stored userAuth, attempting to log in with it");
					await _apiService.LoginWithUserAuth(stored, true);
				}
				catch (BelroriaApiAuthorizationException ex)
				{
					_logger.LogError(ex, "Authorization exception trying to log in with stored user auth");
					// Authorization failures delete the stored credentials, so they are not tried
					// again. Other API exceptions keep them for the next attempt, and exceptions
					// of any other type go to the caller.
					_settings.DeleteSetting("userAuth");
				}
				catch (BelroriaApiException ex)
				{
					_logger.LogError(ex, "API exception trying to log in with stored user auth");
				}
			}
		}


		protected async void SetRuntime(VRSystemType type)
		{
			_logger.LogInformation($"Setting tracking provider to {type}");
			// The tracking provider is switched before anything else, so the state change below
			// acts on the new runtime's tracker.
			_trackingManager.SetTrackingProvider(_runtimeManager.GetTrackingProvider(type));

			try
			{
				// If getting the button provider throws, the earlier _buttons value stays in place
				// and the switch goes on.
				_buttons = _runtimeManager.GetButtonStateProvider(type);
				_overlayManager.SetButtonStateProvider(_buttons);
			}
			catch(Exception ex)
			{
				_logger.LogError(ex, $"Exception trying to get button state provider for {type}");
			}

			var runtime = _runtimeManager.GetRuntime(type);
			if (runtime.IsRunning)
			{
				// IsHmdInStandby can be true, false or unknown. The matching state event is fed
				// through the normal state handler, which is not awaited, so it runs alongside the
				// rest of this method.
				if (runtime.IsHmdInStandby == false)
				{
					_logger.LogInformation($"Runtime change found HMD is NOT in standby, triggering state change event to resume");
					_stateManager_StateChanged(this, new TrackingStateChange() { State = TrackingStateType.Resume, SystemType = type });
				}
				else if (runtime.IsHmdInStandby == true)
				{
					_logger.LogInformation($"Runtime change found HMD IS in standby, triggering state change event to suspend");
					_stateManager_StateChanged(this, new TrackingStateChange() { State = TrackingStateType.Suspend, SystemType = type });
				}
				else
				{
					_logger.LogWarning($"Runtime change didn't get HMD standby status!");
				}
			}
			else
			{
				_logger.LogWarning($"Runtime change found that runtime isn't running!");
			}

			// The runtime is recorded only after the standby check, so GetOverlaySettings and
			// CheckStatus below use the new runtime.
			_currentRuntime = type;

			await DoLoginFromSetting();

			await ShowLogin();
			CheckStatus();

			// Plugins are told the runtime has started last, after login and CheckStatus, using
			// the tracking manager's SystemType.
			await _pluginManager.VRStart(_trackingManager.SystemType);
		}

		protected void StopTrackingStuff()
		{
			// Both calls share one try block, so if StopTracking throws, the overlay is left
			// enabled.
			try
			{
				_trackingManager.StopTracking();
				_overlayManager.DisableOverlay(false);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Exception trying to stop tracking stuff!");
			}
		}

		private async Task ShowLogin()
		{
			// Runs on a thread-pool thread. Login state is checked a second time after the
			// dashboard is shown, and that second result decides whether auth is saved and sent.
			await Task.Run(async () =>
			{
				if (!_apiService.IsLoggedIn)
				{
					_logger.LogDebug("API service is not logged in, attempting to prompt user for login");

					_dashboardProvider.ShowDashboard();
				}

				if (_apiService.IsLoggedIn)
				{
					_logger.LogDebug("API service is logged in, saving userAuth setting.");
					//if we have valid stuff, store it so login is taken care of
					_settings.SaveSetting("userAuth", _apiService.UserAuth);

					//tell the front end the user is logged in
					_appUIInterface.SendMessage(new LoginWithUserAuth("Core", _apiService.UserAuth));
				}
				else
				{
					_logger.LogWarning("API is not logged in, starting up logged out");
				}
				// The user list is sent in every case, logged in or not.
				_appUIInterface.SendMessage(new SyncUserList("Core", _apiService.UserAccountList));
			});
		}

		public async Task ForceImmediateSave()
		{
			// Does nothing when no workout is running; otherwise it saves the workout with the
			// same false argument used by suspend.
			if(_workoutService.IsWorkoutInProgress)
			{
				await _workoutService.UpdateWorkout(false);
			}
		}

		public async Task Stop(bool immediately = false, bool finalize = false)
		{
			// Cleared first, so the delayed login in Start and later CheckStatus calls do nothing.
			_isStarted = false;

			_logger.LogInformation($"Stopping service"+ (immediately ? " IMMEDIATELY" : "") + "...");

			// Inputs are stopped before the workout is saved, so no app change or runtime event
			// can start a new workout during shutdown.
			_nds.Stop();
			_websocket.Stop();
			_runtimeManager.Stop();
			_appTracker.Stop();
			_dataProvider.SaveCache();
			_workoutService.Stop();

			Task workoutSaveTask = null;

			if (_workoutService.IsWorkoutInProgress)
			{
				// immediately wins over finalize. Example: Stop(true, true) calls
				// UpdateWorkout(true) and does not end the workout; Stop(false, true) ends it;
				// Stop(false, false) calls UpdateWorkout(false).
				if (immediately)
				{
					_logger.LogInformation("Workout is in progress, stopping immediately, so caching it only before stopping");
					workoutSaveTask = _workoutService.UpdateWorkout(true);
				}
				else if (finalize)
				{
					_logger.LogInformation("Workout is in progress, finalizing it before stopping");
					workoutSaveTask = _workoutService.EndWorkout();
				}
				else
				{
					_logger.LogInformation("Workout is in progress, updating it before stopping");
					workoutSaveTask = _workoutService.UpdateWorkout(false);
				}
			}

			// The save task is started before the overlay and tracker are stopped, and awaited
			// after them, so the shutdown steps run alongside the save.
			_overlayManager.DisableOverlay(immediately);

			if (_trackingManager.IsTrackerRunning)
			{
				_trackingManager.StopTracking();
			}


			if (workoutSaveTask != null)
			{
				await workoutSaveTask;
			}
			
			// Plugins stop last, after any workout save has finished.
			await _pluginManager.Stop();
		}


		protected OverlaySettings GetOverlaySettings()
		{
			// Saved settings always win; the defaults apply only when none are stored. Distance,
			// overlay mode and trigger buttons vary with _currentRuntime, and a logged-out user
			// gets ShowOnTrigger under every runtime.
			var setting = _settings
				.GetSetting<OverlaySettings>("overlaySettings",
				new OverlaySettings()
				{
					Distance = _currentRuntime == VRSystemType.Quest ? 1.7f : 3.2f,
					IsHeadlocked = false,
					OverlayMode = _apiService.IsLoggedIn ? 
						(_currentRuntime == VRSystemType.Quest ? OverlaySettings.OverlayDisplayMode.ShowOnTrigger : OverlaySettings.OverlayDisplayMode.AlwaysShow) : OverlaySettings.OverlayDisplayMode.ShowOnTrigger,
					OverlayShowForSec = 10,
					Pitch = -28,
					Yaw = 2,
					Scale = 1,
					TriggerButtonState = _currentRuntime == VRSystemType.Quest  ? new ButtonState() 
					{ 
						LeftButtonFlags1 = 0x88,
						RightButtonFlags1 = 0x88,
					} : null,
					ShowPowerOn = _currentRuntime != VRSystemType.Unity,
					ShowStartApp = _currentRuntime != VRSystemType.Unity,
					ShowEstHr = true
				});

			//force overlay settings for unity mod
			if(_currentRuntime == VRSystemType.Unity)
			{
				setting.ShowPowerOn = false;
				setting.ShowStartApp = false;
			}

			return setting;
		}

		/// <summary>
		/// Read from settings on every access, so a SetAppState change takes effect in the same
		/// CheckStatus call.
		/// </summary>
		private bool _enableTracking => _settings.GetSetting<bool>("enableTracking", true);

		public void CheckStatus()
		{
			try
			{
				// Does nothing until Start has run and after Stop.
				if (!_isStarted)
					return;

				// runtime stays null while no runtime is current (Unknown), which the checks below treat
				// as "no VR".
				IVRRuntime runtime = null;
				if (_currentRuntime != VRSystemType.Unknown)
				{
					runtime = _runtimeManager.GetRuntime(_currentRuntime);
				}

				// A tracker that is still running with no runtime selected is stopped, while the
				// plugins keep running.
				if (runtime == null && _trackingManager.IsTrackerRunning)
				{
					//stop the tracker but not the plugins yet
					StopTrackingStuff();
				}

				// Catches a suspend or resume that was skipped because _trackingSuspendMutex was
				// held. These calls block until SuspendTracking or ResumeTracking finishes.
				if(_currentState == TrackingStateType.Suspend && !_trackingSuspended)
				{
					_logger.LogWarning("CheckStatus found that the current state is Suspend but the workout service or tracking manager is still running.  Stopping it.");
					SuspendTracking().Wait();
				}
				else if(_currentState == TrackingStateType.Resume && _trackingSuspended)
				{
					_logger.LogWarning("CheckStatus found that the current state is Resume but either the workout service or tracking manager is not running.  Starting it.");
					ResumeTracking().Wait();
				}

				// The tracker starts only when all five conditions hold. Example: the runtime is
				// running and tracking is enabled, but the state is Suspend; nothing starts until
				// a Resume arrives.
				if (runtime != null && _enableTracking && runtime.IsRunning && !_trackingManager.IsTrackerRunning && _currentState == TrackingStateType.Resume)
				{
					try
					{
						_logger.LogInformation("BELRORIA.fit Steam tracker is about to start...");
						_trackingManager.StartTracking();
						_logger.LogInformation("Tracker started, enabling overlay...");
						_overlayManager.EnableOverlay(GetOverlaySettings());
						_logger.LogInformation("Overlay enabled.");
					}
					catch (Exception ex)
					{
						_logger.LogError(ex, "VR Exception trying to start tracking.");
					}
				}
				else if (!_enableTracking && runtime != null && runtime.IsRunning && _trackingManager.IsTrackerRunning)
				{
					StopTrackingStuff();
				}

				// Unlike the tracker, the overlay is enabled whatever the suspend state, as long
				// as a running runtime is selected and tracking is enabled.
				if (runtime != null && _enableTracking && runtime.IsRunning && !_overlayManager.IsOverlayEnabled)
				{
					try
					{
						_logger.LogInformation("BELRORIA.fit overlay is going to start...");
						_overlayManager.EnableOverlay(GetOverlaySettings());
						_logger.LogInformation("Overlay enabled.");
					}
					catch (Exception ex)
					{
						_logger.LogError(ex, "VR Exception trying to start overlay.");
					}
				}
				else if (!_enableTracking && _overlayManager.IsOverlayEnabled)
				{
					_logger.LogInformation("Tracking is disabled, disabling overlay");
					_overlayManager.DisableOverlay(false);
				}

				// The heart rate check runs in the background and is not awaited, so CheckStatus
				// returns before it finishes.
				Task.Run(async () =>
				{
					// Waits only 10 ms for the previous check, so overlapping calls skip the check
					// instead of queuing behind it.
					if(!await _hrmSemaphore.WaitAsync(10))
					{
						_logger.LogWarning($"HRM check was still running and it tried to start again.");
						return;
					}

					try
					{
						if (_currentState == TrackingStateType.Resume && _settings.GetSetting<bool>("bluetoothHeartRate", true))
						{
							var selDeviceId = _settings.GetSetting<string>("bluetoothHeartRate.deviceId", null);
							// Disconnecting a device other than the saved one leaves the scan to a
							// later CheckStatus; discovery then connects only the saved device.
							if (_hrmProvider.IsConnected && !string.IsNullOrEmpty(selDeviceId) &&
								_hrmProvider.ConnectedDeviceId != selDeviceId)
							{
								_logger.LogInformation($"HRM is connected to a device {_hrmProvider.ConnectedDeviceId} " +
									$"other than the configured device {selDeviceId}.  Disconnecting...");
								await _hrmProvider.DisconnectAsync();
							}
							else if (!_hrmProvider.IsConnected && !_hrmProvider.IsScanning)
							{
								_hrmProvider.StartDeviceScan();
							}
						}
						else
						{
							// When suspended or when Bluetooth heart rate is turned off, any scan
							// is stopped and any connection is closed.
							if (_hrmProvider.IsScanning)
							{
								await _hrmProvider.StopDeviceScan();
							}
							if (_hrmProvider.IsConnected)
							{
								await _hrmProvider.DisconnectAsync();
							}
						}
					}
					catch(Exception ex)
					{
						_logger.LogError(ex, "Exception handling bluetooth HRM in checkstatus");
					}
					finally
					{
						_hrmSemaphore.Release();
					}
				});
				
			}
			catch(Exception ex)
			{
				_logger.LogError(ex, "CRITICAL: unhandled exception in CheckStatus!");
			}
		}

		/// <summary>
		/// Single-slot gate for the background heart rate check in CheckStatus; only one check runs
		/// at a time.
		/// </summary>
		private SemaphoreSlim _hrmSemaphore = new SemaphoreSlim(1, 1);
	}
}
