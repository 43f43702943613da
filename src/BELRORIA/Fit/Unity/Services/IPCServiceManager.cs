/*
 * Bridges the Unity side to a desktop client over a message pipe. Outgoing requests such as login,
 * user switching, overlay pause/resume and data requests are sent as pipe messages tagged with the
 * source "UnityService". A single subscription made in the constructor turns incoming pipe
 * messages into updates of the cached login state, current user, user list, preferences and widget
 * apps. Each cached value is exposed through a property whose setter raises a matching event, so
 * subscribers hear about a change whether it came from the pipe or from a local login. Login flows
 * run on background tasks and report back through callbacks. Email login posts the credentials
 * itself, while the other two flows delegate to helper classes and forward what they obtain onto
 * the pipe.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BELRORIA.Fit.AppInterface;
using BELRORIA.Fit.Core.ActionTypes;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Watch;
using BELRORIA.Fit.Unity.Exceptions;
using BELRORIA.Fit.Unity.Interfaces;
using BELRORIA.Fit.Unity.Models;
using BELRORIA.Fit.Unity.Utilities;

namespace BELRORIA.Fit.Unity.Services
{
    public class IPCServiceManager : IGenericServiceManager
    {
        ILogger _logger;
        IBelroriaApiConfig _apiConfig;
        IPipeMeta _pipe;
        ISettingsProvider _settings;
        IWebRequestor _webRequestor;
        IPlatformVersionProvider _versionProvider;
        IJsonSerializer _json;

        /// <summary>
        /// Backing field for IsLoggedIn; it is written through the property so that
        /// OnLoginStateChanged fires on every assignment.
        /// </summary>
        bool _isLoggedIn = false;

        /// <summary>
        /// Null until the first LoginWithUserAuth message arrives; a LoggedOut message resets it to
        /// User.None rather than back to null.
        /// </summary>
        User _currentUser;

        public event Action<User[]> OnUserListUpdated;
        public event Action<bool> OnLoginStateChanged;
        public event Action<OverlayStatusUpdate> OnOverlayUpdate;
        public event Action<UserPreferences> OnUserPreferencesChanged;
        public event Action<WidgetApp[]> OnWidgetAppsChanged;

        /// <summary>
        /// Starts empty so that WidgetApps has an array to return before the first WidgetAppsChange
        /// message.
        /// </summary>
        WidgetApp[] _widgetApps = new WidgetApp[] { };

        [UnityEngine.Scripting.Preserve]
        public IPCServiceManager(ILogger<IPCServiceManager> logger, IBelroriaApiConfig apiConfig, IPipeMeta pipe, ISettingsProvider settings,  IWebRequestor webRequestor, IPlatformVersionProvider versionProvider, IJsonSerializer json)
        {
            _json = json;
            _logger = logger;
            _apiConfig = apiConfig;
            _webRequestor = webRequestor;
            _pipe = pipe;
            _settings = settings;
            _versionProvider = versionProvider;
            _logger.LogInformation("BELRORIA is running with the Desktop Client");
            // Messages are tested by type in a fixed order and each handled branch returns, so one
            // message causes at most one update; message types not listed here are ignored.
            _pipe.Subscribe((sender, e) =>
            {
                if (e is OverlayUpdate overlayUpdate)
                {
                    // Overlay updates are only forwarded to listeners; no state is kept for them.
                    this.OnOverlayUpdate?.Invoke(overlayUpdate.Status);
                    return;
                }      
                
                if (e is LoginWithUserAuth loginSuccess)
                {
                    // The current user is built before IsLoggedIn is set, so OnLoginStateChanged
                    // handlers can already read the new CurrentUser.
                    _currentUser = new User(loginSuccess.UserAuth.LocalId, loginSuccess.UserAuth.DisplayName, loginSuccess.UserAuth.Email, loginSuccess.UserAuth.ProfilePicture);
                    _logger.LogInformation("LoginWithUserAuth!");
                    this.IsLoggedIn = true;
                    return;
                }
                
                if (e is LoggedOut)
                {
                    _currentUser = User.None;
                    this.IsLoggedIn = false;
                    _logger.LogInformation("User logged out.");
                    return;
                }

                if (e is SyncUserList userList)
                {
                    _logger.LogInformation("Syncing user list!");
                    // Stores the raw auth records; UserAccountList converts them on each read, so
                    // the event receives a freshly built array.
                    _userList = userList.Users;
                    this.OnUserListUpdated?.Invoke(this.UserAccountList);
                    return;
                }

                if (e is UserPreferencesChange upc)
                {
                    _logger.LogInformation("Got updated user preferences!");
                    this.UserPreferences = upc.UserPreferences;
                    return;
                }

                if (e is WidgetAppsChange wac)
                {
                    _logger.LogInformation("Got updated widget apps!");
                    // Copies the incoming collection to an array and assigns it through the
                    // WidgetApps setter, which raises OnWidgetAppsChanged.
                    WidgetApps = wac.WidgetApps.ToArray();
                    return;
                }
            });
        }

        /// <summary>
        /// The setter raises OnLoginStateChanged on every assignment, even when the value is
        /// unchanged. An exception from a handler is logged rather than propagated, so the pipe
        /// callback or login task that set the value keeps running.
        /// </summary>
        public bool IsLoggedIn 
        { 
            get => _isLoggedIn;
            internal set
            {
                _isLoggedIn = value;
                try
                {
                    this.OnLoginStateChanged?.Invoke(value);
                }
                catch (Exception e)
                {
                    _logger.LogError("An exception was thrown in IPCServiceManager.IsLoggedIn setter. " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Works like IsLoggedIn: assignment stores the array and raises OnWidgetAppsChanged, and
        /// any handler exception is logged instead of rethrown.
        /// </summary>
        public WidgetApp[] WidgetApps 
        { 
            get => _widgetApps;
            set
            {
                _widgetApps = value;
                try
                {
                    this.OnWidgetAppsChanged?.Invoke(value);
                }
                catch (Exception e)
                {
                    _logger.LogError("An exception was thrown in IPCServiceManager.WidgetApps setter. " + e.ToString());
                }
            }
        }

        UserAuth[] _userList = new UserAuth[] { };

        /// <summary>
        /// Builds a new array on every access. For example, two stored auth records yield two new
        /// User instances each time it is read, and an empty list yields an empty array.
        /// </summary>
        public User[] UserAccountList
        {
            get
            {
                List<User> users = new List<User>();
                foreach (var userAuth in _userList)
                {
                    users.Add(new User(userAuth.LocalId, userAuth.DisplayName, userAuth.Email, userAuth.ProfilePicture));
                }

                return users.ToArray();
            }
        }

        public User CurrentUser => _currentUser;

        public void SwitchToUser(User user)
        {
            // Sends on a background task so the caller is not blocked; a send failure is logged
            // with the user's LocalId and is not reported back to the caller.
            _ = Task.Run(() => 
            {
                try
                {
                    _pipe.SendMessage(new SwitchToUser("UnityService", user));
                }
                catch (Exception e)
                {
                    _logger.LogError($"Failed to switch to user {user.LocalId}! " + e.ToString());
                }
            });
        }

        /// <summary>
        /// Starts as UserPreferences.Stub so the property has a value before the first
        /// UserPreferencesChange message arrives.
        /// </summary>
        UserPreferences _userPreferences = UserPreferences.Stub;

        public UserPreferences UserPreferences 
        { 
            get => _userPreferences; 
            internal set
            {
                _userPreferences = value;
                try
                {
                    OnUserPreferencesChanged?.Invoke(value);
                }
                catch (Exception ex)
                {
                    _logger.LogError("An exception was thrown in IPCServiceManager.UserPreferences setter. " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Returns the token source at once. Cancelling it stops the task if the task has not
        /// started yet, and the same source is handed to the login helper. The helper gets two
        /// callbacks that forward the auth it obtains and any user switch onto the pipe. IsLoggedIn
        /// is set here only when the helper reports success.
        /// </summary>
        public CancellationTokenSource GoogleLogin(Action OnSuccess, Action<string> OnFailure)
        {
            CancellationTokenSource cancellationToken = new CancellationTokenSource();

            _ = Task.Run(async () =>
            {
                bool loginSuccessful = await GoogleAuth.Login(_logger, _apiConfig, _webRequestor, (source, userAuth) =>
                    {
                        _pipe.SendMessage(new LoginWithUserAuth(source, userAuth));
                    }, (source, user) =>
                    {
                        _pipe.SendMessage(new SwitchToUser(source, user));
                    }, cancellationToken, OnSuccess, OnFailure);
                if (loginSuccessful) IsLoggedIn = true;
            }, cancellationToken.Token);

            return cancellationToken;
        }

        /// <summary>
        /// Same flow as GoogleLogin, but the helper also gets the version provider and serializer.
        /// It reports the shortcode through OnShortcodeReceived and forwards a custom token instead
        /// of a user auth record.
        /// </summary>
        public CancellationTokenSource ShortcodeLogin(Action<BELRORIAShortcodeResponse> OnShortcodeReceived, Action OnSuccess, Action<string> OnFailure)
        {
            CancellationTokenSource cancellationToken = new CancellationTokenSource();

            _ = Task.Run(async () =>
            {
                bool loginSuccessful = await BELRORIAShortcodeAuth.Login(_logger, _apiConfig, _webRequestor, _versionProvider, _json,
                    (source, customToken) =>
                    {
                        _pipe.SendMessage(new LoginWithCustomToken(source, customToken));
                    }, (source, user) =>
                    {
                        _pipe.SendMessage(new SwitchToUser(source, user));
                    }, cancellationToken, OnShortcodeReceived, OnSuccess, OnFailure);
                if (loginSuccessful) IsLoggedIn = true;
            }, cancellationToken.Token);

            return cancellationToken;
        }
        public void EmailLogin(string email, string password, Action OnSuccess, Action<string> OnFailure)
        {
            LoginCredentials credentials = new LoginCredentials(email, password);

            _ = Task.Run(async () =>
            {
                // The API key is appended as the only query parameter, and the header dictionary
                // is sent empty.
                string url = _apiConfig.GoogleLoginUrl + "?key=" + _apiConfig.ApiKey;

                var reqHeaders = new Dictionary<string, string>();

                string reqBody = _json.SerializeObject(credentials);

                // The body is serialized once, and its UTF-8 byte count is passed as the content
                // length along with the stream.
                using (var ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(reqBody)))
                {
                    try
                    {
                        try
                        {
                            var resp = await _webRequestor.Post(url, reqHeaders, "application/json", System.Text.Encoding.UTF8.GetByteCount(reqBody), ms, false);

                            using (var responseReader = new System.IO.StreamReader(resp.ResponseStream))
                            {
                                // On success the auth is parsed from the response body and
                                // announced over the pipe. IsLoggedIn is then set before OnSuccess
                                // is marshalled to the main thread.
                                UserAuth auth = UserAuth.FromWebJson(_json, await responseReader.ReadToEndAsync());

                                _logger.LogInformation("Raising login");

                                _pipe.SendMessage(new LoginWithUserAuth("UnityService", auth));

                                IsLoggedIn = true;

                                _logger.LogInformation("Login raised");

                                OnSuccess?.InvokeOnMainThread();
                            }
                        }
                        catch (WebRequestorException e)
                        {
                            _logger.LogError("WebRequestor error! " + e.ToString());
                            // The server's error body is read from the inner exception and parsed
                            // as an error response whose message goes to OnFailure; if parsing
                            // fails, "UNKNOWN_LOGIN_ERROR" is passed instead.
                            string resp = (e.InnerException as UnityWebRequestorException).Response;
                            _logger.LogError($"Resp: {resp}");

                            try
                            {
                                var errResp = _json.DeserializeObject<GoogleErrorResponse>(resp);

                                OnFailure?.InvokeOnMainThread(errResp.error.message);
                            }
                            catch(Exception ex)
                            {
                                _logger.LogError("An error occurred while parsing return message! " + ex.ToString());
                                OnFailure?.InvokeOnMainThread("UNKNOWN_LOGIN_ERROR");
                            }
                        }
                        catch (Exception e)
                        {
                            // For other exceptions the error is logged and OnFailure gets
                            // "UNKNOWN_LOGIN_ERROR".
                            _logger.LogError("An unhandled exception occurred during login! " + e.ToString());
                            OnFailure?.InvokeOnMainThread("UNKNOWN_LOGIN_ERROR");
                        }
                    }
                    catch (Exception parseEx)
                    {
                        // Catches anything thrown from inside the handlers above; such exceptions
                        // are only logged, and OnFailure is not called for them.
                        _logger.LogError(parseEx, "Exception parsing login response JSON");
                    }
                }
            });
        }

        public void Logout()
        {
            // Announces the logout over the pipe and clears IsLoggedIn locally. CurrentUser keeps
            // its value until a LoggedOut message comes back through the subscription.
            _pipe.SendMessage(new LoggedOut("UnityService"));
            IsLoggedIn = false;
        }

        public void SetWorkoutMetadata(string metadata)
        {
            _pipe.SendMessage(new SetWorkoutMetadata("UnityService", metadata));
        }

        public void EndWorkout()
        {
        }   

        public async Task EndCurrentWorkout()
        {
        }

        public Task PreDispose(bool immediately = false)
        {
            // Only clears the login state, which raises OnLoginStateChanged; it completes
            // synchronously and ignores the immediately flag.
            this.IsLoggedIn = false;
            return Task.CompletedTask;
        }

        public void RequestUserAuth()
        {
            // Each Request method only sends a request; any answer arrives later through the pipe
            // subscription and surfaces as the matching event.
            _pipe.SendMessage(new UserAuthRequested("UnityService"));
        }

        public void RequestUserList()
        {
            _pipe.SendMessage(new UserListRequested("UnityService"));
        }

        public void ResumeSystemOverlay()
        {
            _pipe.SendMessage(new ResumeSystemOverlay("UnityService"));
        }

        public void PauseSystemOverlay()
        {
            _pipe.SendMessage(new PauseSystemOverlay("UnityService"));
        }

        public void RequestUserPreferences()
        {
            _pipe.SendMessage(new UserPreferencesRequested("UnityService"));
        }

        public void RequestWidgetApps()
        {
            _pipe.SendMessage(new WidgetAppsRequested("UnityService"));
        }
    }
}
