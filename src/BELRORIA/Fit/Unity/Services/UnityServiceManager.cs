/*
 * Connects the app's message interface to the API, workout and core services. The constructor
 * registers a receiver for each message type, starts the core service, sends out the stored
 * account list and tries a saved login. The receivers update login state, the current user,
 * preferences and widget apps. Each of those property setters stores the value before raising its
 * event, and it logs any exception a subscriber throws instead of passing it on. Login methods do
 * their network work on Task.Run and report success by sending LoginWithUserAuth,
 * LoginWithCustomToken or SwitchToUser messages, which the registered receivers then act on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using BELRORIA.Fit;
using BELRORIA.Fit.Core.ActionTypes;
using BELRORIA.Fit.Core.Exceptions;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Watch;
using BELRORIA.Fit.Services;
using BELRORIA.Fit.Unity.Exceptions;
using BELRORIA.Fit.Unity.Interfaces;
using BELRORIA.Fit.Unity.Models;
using BELRORIA.Fit.Unity.Utilities;

namespace BELRORIA.Fit.Unity.Services
{
    public class UnityServiceManager : IGenericServiceManager
    {
        public event Action<User[]> OnUserListUpdated;
        public event Action<bool> OnLoginStateChanged;
        public event Action<OverlayStatusUpdate> OnOverlayUpdate;
        public event Action<UserPreferences> OnUserPreferencesChanged;
        public event Action<WidgetApp[]> OnWidgetAppsChanged;
        
        private ILogger _logger;
        private IBelroriaApiConfig _apiConfig;
        private IAppUIInterface _appInterface;
        private IWorkoutService _workoutService;
        private ICoreService _coreService;
        private ISettingsProvider _settings;
        private IBelroriaApiService _apiService;
        private IWebRequestor _webRequestor;
        private IJsonSerializer _json;
        private bool _isLoggedIn = false;
        private UserAuth _lastUser;
        private User _currentUser;
        /// <summary>
        /// Starts as an empty array, so reads made before any WidgetAppsChange message get an array
        /// rather than null.
        /// </summary>
        private WidgetApp[] _widgetApps = new WidgetApp[0];
        /// <summary>
        /// Holds UserPreferences.Stub until the first UserPreferencesChange message replaces it.
        /// </summary>
        private UserPreferences _userPreferences = UserPreferences.Stub;
        
        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            // The field is written before the event is raised, so handlers that read IsLoggedIn
            // see the new value. The event fires on every assignment, even when the value is
            // unchanged.
            internal set
            {
                _isLoggedIn = value;
                try
                {
                    OnLoginStateChanged?.Invoke(value);

                }
                catch (Exception e)
                {
                    _logger.LogError("An exception was thrown in UnityServiceManager.IsLoggedIn setter. " + e.ToString());
                }
            }
        }

        public WidgetApp[] WidgetApps
        {
            get => _widgetApps;
            set
            {
                _widgetApps = value; 
                
                try {
                    OnWidgetAppsChanged?.Invoke(value);

                }
                catch (Exception e)
                {
                    _logger.LogError("An exception was thrown in UnityServiceManager.WidgetApps setter. " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Rebuilt on every read by mapping each UserAuth from the API service to a User, so each
        /// call returns a new array and changing it does not affect the API service's list.
        /// </summary>
        public User[] UserAccountList { get {
                List<User> userList = new List<User>();
                foreach (var userAuth in _apiService.UserAccountList)
                {
                    userList.Add(new User(userAuth.LocalId, userAuth.DisplayName, userAuth.Email, userAuth.ProfilePicture));
                }

                return userList.ToArray();
            } }

        /// <summary>
        /// Null until the first LoginWithUserAuth receiver run assigns it, and User.None after a
        /// LoggedOut message.
        /// </summary>
        public User CurrentUser => _currentUser;
        public UserPreferences UserPreferences {
            get => _userPreferences;
            internal set {
                _userPreferences = value;
                try
                {
                    OnUserPreferencesChanged?.Invoke(value);
                }
                catch (Exception e)
                {
                    _logger.LogError("An exception was thrown in UnityServiceManager.UserPreferences setter. " + e.ToString());
                    
                }
            }
        }
        
        /// <summary>
        /// Marks the constructor for Unity's managed code stripping to keep, because nothing in
        /// this code calls it directly.
        /// </summary>
        [UnityEngine.Scripting.Preserve]
        public UnityServiceManager(ILogger<UnityServiceManager> logger,
            ICoreService coreService,
            IBelroriaApiConfig apiConfig,
            IAppUIInterface appInterface,
            IWorkoutService workoutService,
            
            ISettingsProvider settings,
            IBelroriaApiService apiService,
            IWebRequestor webRequestor, IJsonSerializer json)
        {
            _json = json;
            _logger = logger;
            _apiConfig = apiConfig;
            _webRequestor = webRequestor;
            _appInterface = appInterface;
            _workoutService = workoutService;
            _coreService = coreService;

            _settings = settings;
            _apiService = apiService;

            _logger.LogInformation("BELRORIA is running standalone");
            _appInterface.RegisterTypeReceiver<OverlayUpdate>((sender, e) =>
            {
                // Only the Status of the update is forwarded to subscribers, not the message
                // itself.
                OnOverlayUpdate?.Invoke(e.Status);
            });
            
            _appInterface.RegisterTypeReceiver<UserPreferencesChange>((sender, e) =>
            {
                UserPreferences = e.UserPreferences;
                _logger.LogInformation("User preferences updated!");
            });
            
            _appInterface.RegisterTypeReceiver<WidgetAppsChange>(async (sender, e) =>
            {
                // ToArray copies the incoming collection, so later changes to the message's
                // collection do not alter WidgetApps.
                WidgetApps = e.WidgetApps.ToArray();
            });

            _appInterface.RegisterTypeReceiver<LoginWithUserAuth>(async (sender, e) =>
            {
                // Ignores repeat logins for the same LocalId. For example, if user "a" is logged
                // in, a second message for "a" returns here, while a message for "b" continues and
                // replaces the current user.
                if (IsLoggedIn && _currentUser != null && _currentUser.LocalId == e?.UserAuth?.LocalId)
                {
                    _logger.LogInformation("Duplicate LoginWithUserAuth message for user that's already logged in, ignoring it.");
                    return;
                }

                // Set before _currentUser is replaced, so OnLoginStateChanged handlers still see
                // the previous user. If e or e.UserAuth is null, the next block throws and the
                // catch below logs it, but IsLoggedIn stays true.
                IsLoggedIn = true;
                
                try
                {
                    _logger.LogInformation("User " + e?.UserAuth?.LocalId + " logged in with UserAuth!");
                    _currentUser = new User(e.UserAuth.LocalId, e.UserAuth.DisplayName, e.UserAuth.Email, e.UserAuth.ProfilePicture);
                    
                    if (!_workoutService.IsWorkoutInProgress)
                    {
                        _logger.LogInformation("No workout appears to be in progress, starting a new workout");

                        // Steps in this block are awaited one after another, so StartWorkout
                        // finishes before the current workout is read below.
                        await _workoutService.StartWorkout(CoreServiceManager.TrackedAppInfo);

                        _logger.LogInformation("Completed calling start workout");

                    }

                    _logger.LogInformation("Calling update and get current workout");
                    
                    var currentWorkout = _workoutService.UpdateAndGetCurrentWorkout();
                    
                    _logger.LogInformation("Called update and get current workout");

                    if (currentWorkout != null)
                    {
                        _logger.LogInformation("Workout is active on " + currentWorkout.GameID);
                        // Restarts the workout when it belongs to another game. For example, if
                        // the tracked app is "gameA" and the workout reports "gameB", or an empty
                        // GameID, the workout is ended and a new one is started for "gameA".
                        if (string.IsNullOrEmpty(currentWorkout.GameID) ||
                            CoreServiceManager.TrackedAppInfo.GameID != currentWorkout.GameID)
                        {
                            await _workoutService.EndWorkout();
                            _logger.LogInformation("Resumed game was not the active game! Switching to " +CoreServiceManager.TrackedAppInfo.GameID);
                            await _workoutService.StartWorkout(CoreServiceManager.TrackedAppInfo);
                        }
                        
                    }
                    else
                    {
                        _logger.LogInformation("currentWorkout was null");
                    }
                }
                catch (Exception err)
                {
                    _logger.LogError(err, "An error occurred in UnityServiceManager.LoginWithUserAuth");
                }

                // Runs even when the block above threw, so a workout is still started if none is
                // in progress, for example when the earlier StartWorkout failed before completing.
                try
                {
                    _logger.LogInformation("Checking to see if a workout is in progress");
                    
                    if (!_workoutService.IsWorkoutInProgress)
                    {
                        _logger.LogInformation("Starting a new workout on " + CoreServiceManager.TrackedAppInfo.GameID);

                        await _workoutService.StartWorkout(CoreServiceManager.TrackedAppInfo);
                        
                        _logger.LogInformation("Completed starting workout");

                    }
                    else
                    {
                        _logger.LogInformation("Workout seems to be in progress already.");
                    }
                    
                }
                catch (Exception err)
                {
                    _logger.LogError("An error occurred while trying to start workout. " + err.ToString());
                }
                
            });

            _appInterface.RegisterTypeReceiver<LoggedOut>((sender, e) =>
            {
                // The user is cleared before IsLoggedIn changes, so OnLoginStateChanged handlers
                // see User.None rather than the logged-out user.
                _currentUser = User.None;
                IsLoggedIn = false;
                
                _logger.LogInformation("User logged out.");
            });
            
            _appInterface.RegisterTypeReceiver<SyncUserList>((sender, e) =>
            {
                // Answers with a list rebuilt from the API service rather than with the message's
                // own contents.
                OnUserListUpdated?.Invoke(UserAccountList);
            });

            // The core service is started before any messages are sent or a stored login is
            // attempted.
            _coreService.Start();

            _appInterface.SendMessage(new SyncUserList("UnityService", _apiService.UserAccountList));
            
            // Reads the same "userAuth" key that TryLoginWithUserAuth deletes after an
            // authorization failure, so rejected credentials are not retried on the next start.
            var storedUserAuth = _settings.GetSetting<UserAuth>("userAuth");
            if (storedUserAuth != null)
            {
                // Not awaited, because the method is async void. The constructor carries on, and
                // the line below can read the API state before this login finishes. When the login
                // succeeds, the LoginWithUserAuth message it sends sets IsLoggedIn to true again.
                TryLoginWithUserAuth(storedUserAuth);
            }
            
            IsLoggedIn = _apiService.IsLoggedIn;
        }

        /// <summary>
        /// Tries a saved login through the API service. An authorization failure removes the saved
        /// setting, while other API exceptions leave it in place for a later try. Whatever
        /// happened, if the API service then reports a login, its current UserAuth is broadcast so
        /// the LoginWithUserAuth receiver sets the user and the workout.
        /// </summary>
        private async void TryLoginWithUserAuth(UserAuth userAuth, bool allowOffline = true)
        {
            try
            {
                _logger.LogDebug("Got stored userAuth, attempting to log in with it");
                await _apiService.LoginWithUserAuth(userAuth, allowOffline);
            }
            catch (BelroriaApiAuthorizationException e)
            {
                _logger.LogError(e, "Authorization exception trying to log in with stored user auth");
                _settings.DeleteSetting("userAuth");
            }

            catch (BelroriaApiException e)
            {
                _logger.LogError(e, "API exception trying to log in with stored user auth");
            }

            if (_apiService.IsLoggedIn)
            {
                _appInterface.SendMessage(new LoginWithUserAuth("UnityService", _apiService.UserAuth));
            }
        }

        /// <summary>
        /// Only sends the request, on a thread-pool task. Any change to the user arrives later
        /// through message receivers, and a failure to send is logged, not reported to the caller.
        /// </summary>
        public void SwitchToUser(User user)
        {
            _ = Task.Run(() =>
            {
                try
                {
                    _appInterface.SendMessage(new SwitchToUser("UnityService", user));
                }
                catch (Exception e)
                {
                    _logger.LogError("Failed to switch to user " + user.LocalId + "! " + e.ToString());
                }
            });
        }
        
        /// <summary>
        /// The returned source lets the caller cancel. Its token is passed both to Task.Run, which
        /// skips the work if cancelled before it starts, and to GoogleAuth.Login. The callbacks
        /// passed in turn results into LoginWithUserAuth or SwitchToUser messages.
        /// </summary>
        public CancellationTokenSource GoogleLogin(Action OnSuccess, Action<string> OnFailure)
        {
            var cancellationToken = new CancellationTokenSource();
            
            _ = Task.Run(async () =>
            {
                var loginSuccessful = await GoogleAuth.Login(_logger, _apiConfig, _webRequestor, (pluginId, userAuth) => {
                    _appInterface.SendMessage(new LoginWithUserAuth(pluginId, userAuth));
                }, (pluginId, user) => {
                    _appInterface.SendMessage(new SwitchToUser(pluginId, user));
                }, cancellationToken, OnSuccess, OnFailure);

                if (loginSuccessful)
                {
                    // Set here as well as by the LoginWithUserAuth receiver, which ignores the
                    // message only when that same user is already logged in.
                    IsLoggedIn = true;
                }

            }, cancellationToken.Token);

            return cancellationToken;
        }
        
        /// <summary>
        /// Follows the same pattern as GoogleLogin, but success produces a custom token that is
        /// sent as LoginWithCustomToken. OnShortcodeReceived is handed to the helper so the caller
        /// can show the code while the login waits.
        /// </summary>
        public CancellationTokenSource ShortcodeLogin(Action<BELRORIAShortcodeResponse> OnShortcodeReceived, Action OnSuccess, Action<string> OnFailure)
        {
            var cancellationToken = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                var loginSuccessful = await BELRORIAShortcodeAuth.Login(_logger, _apiConfig, _webRequestor,
                    _apiService.GetVersionProvider(), _json, (pluginId, customToken) => {
                        _appInterface.SendMessage(new LoginWithCustomToken(pluginId, customToken));
                    }, (pluginId, user) => {
                        _appInterface.SendMessage(new SwitchToUser(pluginId, user));
                    }, cancellationToken, OnShortcodeReceived, OnSuccess, OnFailure);

                if (loginSuccessful)
                {
                    IsLoggedIn = true;
                }

            }, cancellationToken.Token);

            return cancellationToken;
        }
        
        /// <summary>
        /// Posts the email and password as JSON and turns a successful response into a
        /// LoginWithUserAuth message before calling OnSuccess on the main thread. Failures reach
        /// OnFailure as the error message from the response body, or as "UNKNOWN_LOGIN_ERROR" when
        /// that body cannot be read. There is no cancellation source, unlike the other login
        /// methods.
        /// </summary>
        public void EmailLogin(string email, string password, Action OnSuccess, Action<string> OnFailure)
        {
            var credentials = new LoginCredentials(email, password);
            _ = Task.Run(async () =>
            {
                // The API key is added as the "key" query parameter on the configured login URL.
                var requestUrl = _apiConfig.GoogleLoginUrl + "?key=" + _apiConfig.ApiKey;
                var requestHeaders = new Dictionary<string, string>();
                var credentialsJson = _json.SerializeObject(credentials);
                // The stream stays open until the awaited Post and the response read are done,
                // because both happen inside this using block.
                using (var memStream = new MemoryStream(Encoding.UTF8.GetBytes(credentialsJson)))
                {
                    WebRequestorResponse response = null;
                    try
                    {
                        try
                        {
                            // The content length is the UTF-8 byte count of the same JSON string
                            // the stream was built from, so the two always match.
                            response = await _webRequestor.Post(requestUrl, requestHeaders, "application/json", 
                                Encoding.UTF8.GetByteCount(credentialsJson), 
                                memStream);

                            using (var responseReader = new StreamReader(response.ResponseStream))
                            {
                                var userAuth = UserAuth.FromWebJson(_json, await responseReader.ReadToEndAsync());
                                _logger.LogInformation("Raising login");
                                _appInterface.SendMessage(new LoginWithUserAuth("UnityService", userAuth));
                                _logger.LogInformation("Login raised");
                                OnSuccess?.InvokeOnMainThread();
                            }
                        }
                        catch (WebRequestorException e)
                        {
                            _logger.LogError("WebRequestor error! " + e.ToString());
                            
                            // The error body is taken from the inner exception's Response and then
                            // parsed as a GoogleErrorResponse to find a readable message.
                            var errorResponse = (e.InnerException as UnityWebRequestorException).Response;
                            _logger.LogError("Resp: " + errorResponse);
                            
                            try
                            {
                                
                                var googleError = _json.DeserializeObject<GoogleErrorResponse>(errorResponse);
                                
                                OnFailure?.InvokeOnMainThread(googleError.error.message);
                            
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError("An error occurred while parsing return message! " + ex.ToString());
                                OnFailure?.InvokeOnMainThread("UNKNOWN_LOGIN_ERROR");
                            }
                        }
                        catch (Exception e)
                        {
                            _logger.LogError("An unhandled exception occurred during login! " + e.ToString());
                            OnFailure?.InvokeOnMainThread("UNKNOWN_LOGIN_ERROR");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Exception parsing login response JSON");
                        OnFailure?.InvokeOnMainThread("UNKNOWN_LOGIN_ERROR");

                        
                    }
                }

            });
        }

        /// <summary>
        /// Ends the workout before sending LoggedOut, so the workout is finished before the
        /// receiver clears the user. Unlike EndCurrentWorkout, it does not first check whether a
        /// workout is in progress.
        /// </summary>
        public async void Logout()
        {
            await _workoutService.EndWorkout();
            _appInterface.SendMessage(new LoggedOut("UnityService"));
            
        }

        public void SetWorkoutMetadata(string metadata)
        {
            _workoutService.SetWorkoutMetadata(metadata);
        }

        public async Task EndCurrentWorkout()
        {
            // Returns at once when no workout is running, so calling it twice is harmless.
            if (!_workoutService.IsWorkoutInProgress) return;

            await _workoutService.EndWorkout();
        }

        /// <summary>
        /// Sets IsLoggedIn to false, which raises OnLoginStateChanged, before stopping the core
        /// service. The caller gets the Stop task to await.
        /// </summary>
        public Task PreDispose(bool immediately = false)
        {
            IsLoggedIn = false;
            return _coreService.Stop(immediately);
        }

        /// <summary>
        /// Does nothing when the API service is not logged in. Otherwise it awaits GetActiveIdToken
        /// before reading UserAuth, so the message is built only after that call completes.
        /// </summary>
        public async void RequestUserAuth()
        {
            if (_apiService.IsLoggedIn)
            {
                await _apiService.GetActiveIdToken();
                _appInterface.SendMessage(new LoginWithUserAuth("UnityService", _apiService.UserAuth));;
            }

        }

        public void RequestUserList()
        {
            _appInterface.SendMessage(new SyncUserList("UnityService", _apiService.UserAccountList));;
        }

        public void ResumeSystemOverlay()
        {
            _appInterface.SendMessage(new ResumeSystemOverlay("UnityService"));
        }

        public void PauseSystemOverlay()
        {
            _appInterface.SendMessage(new PauseSystemOverlay("UnityService"));
        }

        public void RequestUserPreferences()
        {
            // Only sends the request. Preferences change here only when a UserPreferencesChange
            // message reaches the receiver registered in the constructor.
            _appInterface.SendMessage(new UserPreferencesRequested("UnityService"));
        }

        public void RequestWidgetApps()
        {
            // As with preferences, WidgetApps is updated only when a WidgetAppsChange message
            // arrives.
            _appInterface.SendMessage(new WidgetAppsRequested("UnityService"));
        }
    }
}
