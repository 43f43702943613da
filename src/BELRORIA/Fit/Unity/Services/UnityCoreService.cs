/*
 * Unity variant of the core service. It passes most dependencies straight to the CoreService base
 * and keeps its own references to the few it uses: the API service for login status and the UI
 * interface for sending logout messages. Constructing it sets the static isSetup flag, and Dispose
 * does no work.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using BELRORIA.Fit.Core.ActionTypes;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Services;
using BELRORIA.Fit.Core.Models.WebSocketMessages;
using BELRORIA.Fit.Services;
using BELRORIA.Fit.Unity.Interfaces;
using BELRORIA.Fit.Unity.Utilities;

namespace BELRORIA.Fit.Unity.Services
{
    public class UnityCoreService : CoreService, ICoreService, IDisposable
    {
        ILogger _logger;
        IUnityAppTracker _appTracker;
        IWorkoutService _workoutService;
        ITrackingManager _trackingManager;
        IBelroriaApiConfig _apiConfig;
        IBelroriaApiService _apiService;
        IAppUIInterface _appInterface;

        /// <summary>
        /// A process-wide flag, not one per instance; it only records that at least one
        /// UnityCoreService has finished construction.
        /// </summary>
        public static bool isSetup = false;

        /// <summary>
        /// IBelroriaApiService and IAppUIInterface are each injected twice. Only belroriaApiService
        /// and appUIInterface are stored here; the other copies go to the base.
        /// </summary>
        [UnityEngine.Scripting.Preserve]
        public UnityCoreService(ILogger<CoreService> coreLogger, ILogger<UnityCoreService> logger, IAppUIInterface appUIInterface, IBelroriaApiService belroriaApiService, IUnityAppTracker unityAppTracker, IBelroriaApiConfig belroriaApiConfig, ISettingsProvider settings, IBelroriaApiService apiService, IDashboardProvider dashboardProvider, IWorkoutService workoutService, IAppTracker appTracker, ITrackingManager trackingManager, IOverlayManager overlayManager, IAppUIInterface appInterface, IPathProvider pathProvider, IPluginManager pluginManager, IRuntimeManager runtimeManager, IProgramControl programControl, IStateManager stateManager, IBtLeHrmProvider hrmProvider, IDataProvider dataProvider, IJsonSerializer json, IWebSocketReceiver receiver, IWebSocketMessageReceiver<UserSettingsChanged> settingsChange, IWebSocketMessageReceiver<NotificationUserMessage> notifReceiver, IWebSocketMessageReceiver<AppListChange> appListChange, ILocalNotifierManager localNotif, INSDReceiver nds, ILogUploader logUploader)
            : base(coreLogger, settings, apiService, dashboardProvider, workoutService, appTracker, trackingManager, overlayManager, appInterface, pathProvider, pluginManager, runtimeManager, programControl, stateManager, hrmProvider, dataProvider, json, receiver, settingsChange, notifReceiver, appListChange, localNotif, nds, logUploader)
        {
            _logger = logger;
            _appTracker = unityAppTracker;
            _workoutService = workoutService;
            _trackingManager = trackingManager;
            _apiConfig = belroriaApiConfig;
            _apiService = belroriaApiService;
            _appInterface = appUIInterface;
            // Set only after the base constructor and all field assignments have completed, so a
            // constructor that throws leaves the flag unchanged.
            isSetup = true;
        }

        /// <summary>
        /// Returns false when no API service was injected, so reading it does not throw on a null
        /// dependency.
        /// </summary>
        public bool IsUserLoggedIn => _apiService != null && _apiService.IsLoggedIn;

        public void LogoutUser(string source)
        {
            // Sends the logout through the UI interface with the caller's source label. It does
            // not change IsUserLoggedIn directly, which reflects whatever the API service reports.
            _appInterface.SendMessage(new LoggedOut(source));
        }

        public void Dispose()
        {
            // no-op
        }
    }
}
