/*
 * Unity-side core service that, beyond the shared CoreService setup, exposes its injected services
 * through static fields so that static code such as Core and the login menu can reach them.
 * Construction sets isSetup, which Core.StartNewWorkout waits on, and routes the UI's
 * login-with-user-auth event to the main menu view controller. MakeLoginRequest posts the
 * credentials and turns the response into a UserAuth. It raises that UserAuth through the UI
 * interface, then reports success or failure through the callbacks Core.Auth stored, judged by
 * whether the API service now counts as logged in.
 */
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Services;
using BELRORIA.Fit.Utils;
using BELRORIA.Fit.Core.Models;
using System.Threading.Tasks;
using System.Net.Http;
using System;
using BELRORIA.Fit.Core.Exceptions;
using System.Net;
using BELRORIA.UI.BSML;
using static BELRORIA.Fit.Unity.Core.Auth;
using Newtonsoft.Json;
using System.Text;

namespace BELRORIA.Fit
{
    public class UnityCore : CoreService, ICoreService
    {
        private Microsoft.Extensions.Logging.ILogger _logger;
        /// <summary>
        /// These statics are overwritten by each construction, so the last UnityCore built is the
        /// one static callers reach.
        /// </summary>
        public static IUnityAppTracker UnityAppTracker;
        public static IWorkoutService WorkoutService;
        public static ITrackingManager TrackingManager;
        private static IBelroriaApiConfig BelroriaApiConfig;
        private static IBelroriaApiService BelroriaApiService;
        private static IAppUIInterface AppUIInterface;
        private static HttpClient _httpClient;
        public static bool isSetup;
        /// <summary>
        /// belroriaApiService and apiService, and appUIInterface and appInterface, request the same
        /// interfaces; the first of each pair is kept statically and the second goes to the base.
        /// </summary>
        public UnityCore(
            Microsoft.Extensions.Logging.ILogger<CoreService> coreLogger,
            Microsoft.Extensions.Logging.ILogger<UnityCore> logger,
            IAppUIInterface appUIInterface,
            IBelroriaApiService belroriaApiService,
            HttpClient httpClient,
            IUnityAppTracker unityAppTracker,
            IBelroriaApiConfig belroriaApiConfig,
            ISettingsProvider settings,
            IBelroriaApiService apiService,
            IDashboardProvider dashboardProvider,
            IWorkoutService workoutService,
            IAppTracker appTracker,
            ITrackingManager trackingManager,
            IOverlayManager overlayManager,
            IAppUIInterface appInterface,
            IPathProvider pathProvider,
            IPluginManager pluginManager,
            IRuntimeManager runtimeManager,
            BELRORIA.Fit.Core.Interfaces.IProgramControl programControl,
            IStateManager stateManager,
            IBtLeHrmProvider hrmProvider
            ) : base(
                coreLogger,
                settings,
                apiService,
                dashboardProvider,
                workoutService,
                appTracker,
                trackingManager,
                overlayManager,
                appInterface,
                pathProvider,
                pluginManager,
                runtimeManager,
                programControl,
                stateManager,
                hrmProvider
                )
        {
            _logger = logger;
            UnityAppTracker = unityAppTracker;
            WorkoutService = workoutService;
            TrackingManager = trackingManager;
            BelroriaApiConfig = belroriaApiConfig;
            BelroriaApiService = belroriaApiService;
            AppUIInterface = appUIInterface;
            _httpClient = httpClient;
            isSetup = true;
            // The handler reads the main menu's static instance when the event fires, so that view
            // controller must exist by then.
            AppUIInterface.LoginWithUserAuth += AppUIInterface_LoginWithUserAuth;
        }

        private void AppUIInterface_LoginWithUserAuth(object sender, UIEvent<UserAuth> e)
        {
            BelroriaMainMenuViewController.instance.LoginWithUserAuth(e.Args);
        }
        /// <summary>
        /// False before any UnityCore has been built, because the service field is still null.
        /// </summary>
        public static bool IsUserLoggedIn => BelroriaApiService != null && BelroriaApiService.IsLoggedIn;

        public static void LogoutUser(string source)
        {
            // Requires a constructed UnityCore, which sets AppUIInterface.
            AppUIInterface.RaiseLoggedOut(source);
        }

        /// <summary>
        /// Posts the credentials as JSON, with the API key in the query string. Failure status
        /// codes are reported through LoginFailure and return without throwing. Transport and other
        /// errors are rethrown wrapped in BelroriaApiException, or in BelroriaApiNetworkException
        /// when the cause is a socket error.
        /// </summary>
        public static async Task MakeLoginRequest(Credentials LoginCreds)
        {
            // Both parts come from the API config; the key is appended as given.
            string url = $"{BelroriaApiConfig.GoogleLoginUrl}?key={BelroriaApiConfig.ApiKey}";
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(LoginCreds), Encoding.UTF8, "application/json");
                    HttpResponseMessage resp = await _httpClient.SendAsync(request);

                    // On a failure status the failure callback has already run inside
                    // CheckResponseAndThrow, and returning here means no exception reaches the
                    // caller.
                    if (!CheckResponseAndThrow(resp)) return; // Not success, don't process

                    string respString = await resp.Content.ReadAsStringAsync();
                    UserAuth retVal = UserAuth.FromWebJson(respString);

                    Db.Warning("Raising login");
                    // The raise runs on a thread-pool thread and is awaited, so it has returned
                    // before IsUserLoggedIn is checked below.
                    await Task.Run(() => { AppUIInterface.RaiseLoginWithUserAuth("UI", retVal); });
                    Db.Warning("Login raised");
                    // Success is judged by the API service's state after the event, not by the
                    // HTTP status alone.
                    if (UnityCore.IsUserLoggedIn)
                    {
                        LoginSuccess?.Invoke();
                    }
                    else
                    {
                        LoginFailure?.Invoke(new LoginEvent<string>(LoginEvent<string>.Sources.Unknown, "Something went wrong! Contact BELRORIA at https://community.example for help!"));
                    }
                }

            }
            catch (BelroriaApiException)
            {
                // Exceptions that are already wrapped pass through unchanged, so the general catch
                // below does not wrap them again.
                throw; // just pass this along
            }
            catch (HttpRequestException curlex)
            {
                // Only a SocketException as the direct inner cause counts as a network failure;
                // any other cause becomes the general API exception.
                if (curlex?.InnerException?.GetType() == typeof(System.Net.Sockets.SocketException))
                {
                    throw new BelroriaApiNetworkException("Unable to connect to make API call to " + url, curlex);
                }
                else
                {
                    throw new BelroriaApiException("Http Request exception processing API call to " + url, curlex);
                }
            }
            catch (Exception ex)
            {
                // Everything else, including exceptions thrown by the login callbacks invoked
                // above, is wrapped together with the URL.
                throw new BelroriaApiException("Exception posting to API " + url, ex);
            }
        }
        /// <summary>
        /// Despite its name it never throws. It reports 401 as Unauthorized, 400 as BadRequest and
        /// any other status outside 200 to 299 as Non200 through LoginFailure, and returns whether
        /// the caller should go on. Example: a 403 raises Non200 with "Unsuccessful HTTP response
        /// code of Forbidden" plus the reason phrase.
        /// </summary>
        private static bool CheckResponseAndThrow(HttpResponseMessage resp)
        {
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                LoginFailure?.Invoke(new LoginEvent<string>(LoginEvent<string>.Sources.Unauthorized, "Unauthorized response from API"));
                return false;
            }
            else if (resp.StatusCode == HttpStatusCode.BadRequest)
            {
                LoginFailure?.Invoke(new LoginEvent<string>(LoginEvent<string>.Sources.BadRequest, "BadRequest response from API"));
                return false;
            }
            else if (!resp.IsSuccessStatusCode)
            {
                LoginFailure?.Invoke(new LoginEvent<string>(LoginEvent<string>.Sources.Non200, $"Unsuccessful HTTP response code of {resp.StatusCode}\n{resp.ReasonPhrase}"));
                return false;
            }
            return true;
        }
    }
}
