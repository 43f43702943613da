/*
 * Wraps the backend HTTP API for one signed-in user. It holds the current UserAuth, adds a bearer
 * token and platform headers to each request, and turns transport failures into the API's own
 * exception types. Authenticated calls get their header from GetAuthHeader, which refreshes the id
 * token through the configured token URL when it is missing or near expiry. A 401 or 403 is
 * retried once after a forced refresh; if that also fails, _userAuth is cleared and
 * ApiCredentialsInvalid is raised. Login paths install _userAuth, tell the user and plugin
 * managers, and raise UserChanged. Workout uploads send only activities newer than
 * LastActivityTimestampSubmittedToServer and then advance that marker.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using System.Collections.Generic;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Exceptions;
using System.Text;
using BELRORIA.Fit.Core.Utils;
using BELRORIA.Fit.Core.Interfaces;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace BELRORIA.Fit.Core.Services
{
    public class BelroriaApiService : IBelroriaApiService
    {
        /// <summary>
        /// Raised by the login paths with the newly installed UserAuth, and by LogOut with null.
        /// </summary>
        public event EventHandler<UserAuth> UserChanged;
        /// <summary>
        /// Raised only when a failed token refresh or a failed auth retry clears a non-null
        /// _userAuth. Because of that null check it fires once per loss of credentials, even when
        /// the refresh path and the retry path both see the failure.
        /// </summary>
        public event EventHandler ApiCredentialsInvalid;

        private ILogger _logger;
        /// <summary>
        /// Null means logged out; IsLoggedIn and every authenticated request test it. A token
        /// refresh writes new tokens into this object in place through MapTo, rather than replacing
        /// it.
        /// </summary>
        private UserAuth _userAuth;
        private IBelroriaApiConfig _apiConfig;
        private IPluginManager _pluginManager;
        private IWebRequestor _webRequestor;
        private IUserManager _userManager;
        private IPlatformVersionProvider _versionProvider;
        private IJsonSerializer _json;

        public BelroriaApiService(IBelroriaApiConfig apiConfig, ILogger<BelroriaApiService> logger, IWebRequestor webRequestor, IPluginManager pluginManager, IUserManager userManager, IPlatformVersionProvider versionProvider, IJsonSerializer json)
        {
            _json = json;
            _logger = logger;
            _webRequestor = webRequestor;
            _apiConfig = apiConfig;
            _pluginManager = pluginManager;
            _userManager = userManager;
            _versionProvider = versionProvider;
        }

        public UserAuth UserAuth => _userAuth;
        public bool IsLoggedIn => _userAuth != null;
        /// <summary>
        /// Delegated to the user manager; this service keeps no account list of its own.
        /// </summary>
        public UserAuth[] UserAccountList => _userManager.UserAccountList;

        /// <summary>
        /// Uses the authenticated GET, so a logged-out caller gets an authorization exception
        /// rather than null. A 404 from the server means there is no manifest and returns null.
        /// </summary>
        public async Task<PlatformClientManifest> GetUpgradeManifest(string platform, string currentVersion, string osVersion, string deviceId)
        {
            try
            {
                PlatformClientManifest manifest = null;
                // Null versions become "unknown". Example: platform "ios", osVersion null,
                // currentVersion "1.2" gives
                // ".../platforms/ios/client/upgrade?osVersion=unknown&clientVersion=1.2".
                string uri = $"{_apiConfig.RootUrl}/api/v3/platforms/{platform}/client/upgrade?osVersion={Uri.EscapeUriString(osVersion ?? "unknown")}&clientVersion={Uri.EscapeUriString(currentVersion ?? "unknown")}";

                // The deviceId parameter is appended only when one is supplied.
                if (deviceId != null)
                {
                    uri = $"{uri}&deviceId={Uri.EscapeUriString(deviceId)}";
                }

                manifest = await JsonGetWithAuth<PlatformClientManifest>(uri, false);


                return manifest;
            }
            catch (BelroriaApiException e)
            {
                // The status code survives here because CheckResponseAndRethrow keeps it on
                // BelroriaApiException, and the auth request methods rethrow that exception
                // unwrapped.
                if (e.HasCode && e.Code.Value == 404)
                    return null;

                _logger.LogError(e, "API exception getting upgrade manifest");
                throw e;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Exception getting upgrade manifest");
                throw;
            }
        }

        /// <summary>
        /// Always throws, never returns. Callers rely on this to know resp is non-null after their
        /// catch block. 401 and 403 become BelroriaApiAuthorizationException, which is what triggers
        /// the single retry. Other status codes keep their code, and failures with no code are
        /// wrapped.
        /// </summary>
        private void CheckResponseAndRethrow(WebRequestorException ex, string uri)
        {
            // Network failures are tested first, so they become network exceptions whatever code
            // they carry.
            if (ex is WebRequestorNetworkException)
            {
                throw new BelroriaApiNetworkException($"Unable to connect to make API call to {uri}", ex);
            }

            // Only 401 and 403 map to the authorization type that triggers the retry. Every other
            // coded response, 400 included, keeps its numeric code for callers to inspect.
            if (ex.Code.HasValue)
            {
                if (ex.Code.Value == 401 || ex.Code.Value == 403)
                {
                    throw new BelroriaApiAuthorizationException($"Unauthorized response from API from URI {uri}");
                }
                else if (ex.Code.Value == 400) //BadRequest
                {
                    throw new BelroriaApiException(ex.Code.Value, $"BadRequest response from API from URI {uri}. {ex.Message}");
                }
                else
                {
                    throw new BelroriaApiException(ex.Code.Value, $"Unsuccessful HTTP response code of {ex.Code.Value} from URI {uri}. {ex.Message}");
                }
            }

            // Reached only when the failure carries no status code and is not a network failure.
            // The resulting exception has no code.
            throw new BelroriaApiException($"Web request failed to {uri}", ex);
        }

        /// <summary>
        /// Gives an authenticated call exactly one second chance after a forced token refresh. The
        /// retry is called with isRetry set, so it cannot recurse again. An auth failure on the
        /// retry logs the user out and rethrows. Any other failure, including a network one,
        /// reaches the caller wrapped in BelroriaApiException.
        /// </summary>
        private async Task<T> HandleAuthRetry<T>(Func<Task<T>> retryFunc)
        {
            _logger.LogWarning("This call will be retried after refreshing the auth token");
            try
            {
                // Forced refresh against the current _userAuth. If the refresh itself is rejected,
                // its authorization exception lands in the catch below and takes the same logout
                // path as a failed retry.
                await UpdateActiveIdTokenOnUserAuth(_userAuth, true);

                _logger.LogWarning("Auth token was refreshed, retrying call...");
                return await retryFunc();
            }
            catch (BelroriaApiAuthorizationException)
            {
                _logger.LogError("API call threw an auth exception on retry, forcing logout.");
                // The refresh path may already have cleared _userAuth and raised the event on a
                // 4xx, so this check keeps the event from firing twice.
                if (_userAuth != null)
                {
                    _userAuth = null;

                    // Handlers run on the thread pool, and the await holds back the rethrow until
                    // they have finished.
                    await Task.Run(() => { ApiCredentialsInvalid?.Invoke(this, new EventArgs()); });
                }

                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Retry threw an exception, user auth must be dead.");
                throw new BelroriaApiException("Exception calling API on retry", ex);
            }
        }

        /// <summary>
        /// The public overloads always start with isRetry false. Only HandleAuthRetry passes true,
        /// through the private overloads.
        /// </summary>
        public async Task<T> JsonPostWithAuth<T, T2>(string uri, T2 input, bool preferDirectStream)
        {
            return await JsonPostWithAuth<T, T2>(uri, input, false, preferDirectStream);
        }

        public async Task<T> JsonGetWithAuth<T>(string uri, bool preferDirectStream)
        {
            return await JsonGetWithAuth<T>(uri, false, preferDirectStream);
        }

        public async Task<Stream> BinaryGetWithAuth(string uri, bool preferDirectStream)
        {
            return await BinaryGetWithAuth(uri, false, preferDirectStream);
        }

        public async Task<Stream> BinaryPostWithAuth<T2>(string uri, T2 input, bool preferDirectStream)
        {
            return await BinaryPostWithAuth<T2>(uri, input, false, preferDirectStream);
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key. Each caller builds a fresh dictionary and adds
        /// only Authorization before this, so the four names never clash.
        /// </summary>
        private void AddPlatformHeaders(Dictionary<string, string> headers)
        {
            headers.Add("X-Belroria-App-Identifier", _versionProvider.AppIdentifier);
            headers.Add("X-Belroria-App-Version", _versionProvider.AppVersion);
            headers.Add("X-Belroria-Sdk-Version", _versionProvider.SdkVersion);
            headers.Add("X-Belroria-Platform", _versionProvider.Platform);
        }

        public IPlatformVersionProvider GetVersionProvider()
        {
            return _versionProvider;
        }

        /// <summary>
        /// Checks login, then the offline flag, then serializes input to UTF-8 JSON, posts it, and
        /// deserializes the whole response body as T.
        /// </summary>
        private async Task<T> JsonPostWithAuth<T, T2>(string uri, T2 input, bool isRetry, bool preferDirectStream)
        {
            if (!IsLoggedIn)
            {
                _logger.LogError("Post with auth called with no user logged in!");
                throw new BelroriaApiAuthorizationException("No user is logged in");
            }

            // Tested after the login check, so a logged-out caller still gets an authorization
            // error. It is thrown outside the try, so it never enters the retry logic.
            if (NetUtils.FORCE_OFFLINE)
                throw new BelroriaApiNetworkException("FORCE OFFLINE is enabled");


            try
            {
                Dictionary<string, string> headers = new Dictionary<string, string>();
                // GetAuthHeader may refresh the token. An authorization exception from that
                // refresh reaches the catch below and triggers the same single retry as a 401.
                headers.Add("Authorization", await GetAuthHeader());
                AddPlatformHeaders(headers);
                string text = _json.SerializeObject(input);
                using (MemoryStream sr = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                {
                    WebRequestorResponse resp = null;
                    try
                    {
                        // The length passed is the UTF-8 byte count, matching the MemoryStream.
                        // Example: {"a":"é"} is 9 characters but 10 bytes.
                        resp = await _webRequestor.Post(uri, headers, "application/json", Encoding.UTF8.GetByteCount(text), sr, preferDirectStream);

                    }
                    catch (WebRequestorException ex)
                    {
                        CheckResponseAndRethrow(ex, uri);
                    }


                    // The whole body is read into a string before deserializing, and the response
                    // stream is disposed on the way out.
                    using (Stream respStream = resp.ResponseStream)
                    using (StreamReader sreader = new StreamReader(respStream))
                    {
                        return _json.DeserializeObject<T>(await sreader.ReadToEndAsync());
                    }
                }

            }
            catch (BelroriaApiAuthorizationException ex)
            {
                _logger.LogError(ex, "Auth failed in JsonPostWithAuth");
                // First auth failure: retry through HandleAuthRetry. On the retry itself: rethrow,
                // so HandleAuthRetry's catch clears the user.
                if (!isRetry)
                    return await HandleAuthRetry(() => { return JsonPostWithAuth<T, T2>(uri, input, true, preferDirectStream); });

                throw;
            }
            catch (BelroriaApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a serializer error, is wrapped with the URI in its
                // message.
                _logger.LogError(ex, "Exception posting to API " + uri);
                throw new BelroriaApiException("Exception posting to API " + uri, ex);
            }
        }

        /// <summary>
        /// Same flow as the JSON post, except the raw response stream is returned unread.
        /// </summary>
        private async Task<Stream> BinaryPostWithAuth<T2>(string uri, T2 input, bool isRetry, bool preferDirectStream)
        {
            if (!IsLoggedIn)
            {
                _logger.LogError("Post with auth called with no user logged in!");
                throw new BelroriaApiAuthorizationException("No user is logged in");
            }

            if (NetUtils.FORCE_OFFLINE)
                throw new BelroriaApiNetworkException("FORCE OFFLINE is enabled");


            try
            {
                Dictionary<string, string> headers = new Dictionary<string, string>();
                headers.Add("Authorization", await GetAuthHeader());
                AddPlatformHeaders(headers);
                string text = _json.SerializeObject(input);
                using (MemoryStream sr = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                {
                    WebRequestorResponse resp = null;
                    try
                    {
                        resp = await _webRequestor.Post(uri, headers, "application/json", Encoding.UTF8.GetByteCount(text), sr, preferDirectStream);

                    }
                    catch (WebRequestorException ex)
                    {
                        CheckResponseAndRethrow(ex, uri);
                    }


                    // Returned without a using: the caller owns this stream and must dispose it.
                    // Only the request body stream is disposed here.
                    return resp.ResponseStream;
                }

            }
            catch (BelroriaApiAuthorizationException ex)
            {
                _logger.LogError(ex, "Auth failed in JsonPostWithAuth");
                if (!isRetry)
                    return await HandleAuthRetry(() => { return BinaryPostWithAuth<T2>(uri, input, true, preferDirectStream); });

                throw;
            }
            catch (BelroriaApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception posting to API " + uri);
                throw new BelroriaApiException("Exception posting to API " + uri, ex);
            }
        }

        /// <summary>
        /// Same auth, header and retry handling as the post path, but with no offline-flag check.
        /// </summary>
        private async Task<T> JsonGetWithAuth<T>(string uri, bool isRetry, bool preferDirectStream)
        {
            if (!IsLoggedIn)
            {
                _logger.LogError("Get with auth called with no user logged in!");
                throw new BelroriaApiAuthorizationException("No user is logged in");
            }

            try
            {
                Dictionary<string, string> headers = new Dictionary<string, string>();
                headers.Add("Authorization", await GetAuthHeader());
                AddPlatformHeaders(headers);

                WebRequestorResponse resp = null;
                try
                {
                    resp = await _webRequestor.Get(uri, headers, preferDirectStream);
                }
                catch (WebRequestorException ex)
                {
                    CheckResponseAndRethrow(ex, uri);
                }


                using (Stream respStream = resp.ResponseStream)
                using (StreamReader sreader = new StreamReader(respStream))
                {
                    return _json.DeserializeObject<T>(await sreader.ReadToEndAsync());
                }
            }
            catch (BelroriaApiAuthorizationException ex)
            {
                _logger.LogError(ex, "Auth failed in JsonGetWithAuth");
                if (!isRetry)
                {
                    _logger.LogWarning("This post will be retried after refreshing the auth token");
                    return await HandleAuthRetry(() => { return JsonGetWithAuth<T>(uri, true, preferDirectStream); });
                }

                throw;
            }
            catch (BelroriaApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception getting fron API " + uri);
                throw new BelroriaApiException("Exception getting from API " + uri, ex);
            }
        }

        /// <summary>
        /// Sends platform headers only, with no Authorization header and no retry, so it works
        /// while logged out.
        /// </summary>
        private async Task<T> JsonGet<T>(string uri, bool isRetry, bool preferDirectStream)
        {
            try
            {
                Dictionary<string, string> headers = new Dictionary<string, string>();
                AddPlatformHeaders(headers);

                WebRequestorResponse resp = null;
                try
                {
                    resp = await _webRequestor.Get(uri, headers, preferDirectStream);
                }
                catch (WebRequestorException ex)
                {
                    CheckResponseAndRethrow(ex, uri);
                }


                using (Stream respStream = resp.ResponseStream)
                using (StreamReader sreader = new StreamReader(respStream))
                {
                    return _json.DeserializeObject<T>(await sreader.ReadToEndAsync());
                }
            }
            catch (BelroriaApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception getting fron API " + uri);
                throw new BelroriaApiException("Exception getting from API " + uri, ex);
            }
        }

        /// <summary>
        /// Returns the response stream unread; the caller must dispose it.
        /// </summary>
        private async Task<Stream> BinaryGetWithAuth(string uri, bool isRetry, bool preferDirectStream)
        {
            if (!IsLoggedIn)
            {
                _logger.LogError("Get with auth called with no user logged in!");
                throw new BelroriaApiAuthorizationException("No user is logged in");
            }

            try
            {
                Dictionary<string, string> headers = new Dictionary<string, string>();
                headers.Add("Authorization", await GetAuthHeader());
                AddPlatformHeaders(headers);

                WebRequestorResponse resp = null;
                try
                {
                    resp = await _webRequestor.Get(uri, headers, preferDirectStream);
                }
                catch (WebRequestorException ex)
                {
                    CheckResponseAndRethrow(ex, uri);
                }


                return resp.ResponseStream;

            }
            catch (BelroriaApiAuthorizationException ex)
            {
                _logger.LogError(ex, "Auth failed in BinaryGetWithAuth");
                if (!isRetry)
                {
                    _logger.LogWarning("This post will be retried after refreshing the auth token");
                    return await HandleAuthRetry(() => { return BinaryGetWithAuth(uri, true, preferDirectStream); });
                }

                throw;
            }
            catch (BelroriaApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception getting fron API " + uri);
                throw new BelroriaApiException("Exception getting from API " + uri, ex);
            }
        }

        /// <summary>
        /// Unlike the other workout calls, this returns silently when logged out instead of
        /// throwing.
        /// </summary>
        public async Task BeginWorkout(Workout workout)
        {
            if (!IsLoggedIn)
            {
                _logger.LogWarning("BeginWorkout called while user isn't logged in.");
                return;
            }

            Workout response = await JsonPostWithAuth<Workout, Workout>(_apiConfig.RootUrl + "/api/v2/secure/workout/start", workout, false);


            // The server assigns the workout ID. Start time and Last_modified are taken from the
            // response only when positive; otherwise the local values stay.
            workout.WorkoutID = response.WorkoutID;

            if (response.StartTime > 0)
            {
                workout.StartTime = response.StartTime;
            }

            // Marks everything up to the start as already sent, so GetWorkoutWithActivityDelta
            // sends only later activities. Example: StartTime 1,000 s gives a marker of 1,000,000
            // ms.
            workout.LastActivityTimestampSubmittedToServer = workout.StartTime * 1000; //StartTime stored in seconds, LastAct stored in MS

            if (response.Last_modified > 0)
                workout.Last_modified = response.Last_modified;
        }

        /// <summary>
        /// Posts a copy holding only unsent activities. If the post throws, the marker is not
        /// moved, so the same delta is sent again on the next attempt.
        /// </summary>
        public async Task<FinalizeWorkout> FinalizeWorkout(Workout workout)
        {
            Workout workoutCopy = GetWorkoutWithActivityDelta(workout);

            FinalizeWorkout response = await JsonPostWithAuth<FinalizeWorkout, Workout>(_apiConfig.RootUrl + "/api/v2/secure/workout/finalize", workoutCopy, false);

            if (response != null)
            {
                if (response.Last_modified > 0)
                    workout.Last_modified = response.Last_modified;

                if (response.EndTime > 0)
                    workout.EndTime = response.EndTime;
            }

            // The marker moves only when something was sent. Example: sent timestamps 5000 and
            // 6000 move it to 6000; an empty delta leaves it unchanged.
            if (workoutCopy.Activity.Count > 0)
            {
                workout.LastActivityTimestampSubmittedToServer = workoutCopy.Activity.Max(x => x.Timestamp);
            }

            return response;
        }

        /// <summary>
        /// Refresh is not forced here. The stored token is returned while it has more than two
        /// minutes left.
        /// </summary>
        public async Task<string> GetActiveIdToken()
        {
            if (_userAuth == null)
                throw new BelroriaApiAuthorizationException("User is not logged in");

            await UpdateActiveIdTokenOnUserAuth(_userAuth, false);

            return _userAuth.IdToken;
        }

        /// <summary>
        /// Uses the unauthenticated GET, so it needs no login.
        /// </summary>
        public async Task<Level[]> GetLevels()
        {
            return await JsonGet<Level[]>(_apiConfig.RootUrl + "/api/v2/open/levels/all", false, false);
        }

        /// <summary>
        /// Keeps the current id token unless force is set or it expires within 2 minutes. Example:
        /// an expiry at now + 90,000 ms triggers a refresh, while now + 180,000 ms is kept. A null
        /// expiry reads as 0 and always refreshes. The parsed tokens are mapped onto the userAuth
        /// argument.
        /// </summary>
        private async Task UpdateActiveIdTokenOnUserAuth(UserAuth userAuth, bool force)
        {

            if (!force && !string.IsNullOrWhiteSpace(userAuth.IdToken) && userAuth.IdTokenExpiresAt.GetValueOrDefault() >= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (2 * 60000)) //if expiration > 2 min
            {
                return;
            }

            _logger.LogDebug("User idToken " + (force ? "is being force refreshed" : "doesn't exist or is expired") + ", getting new one.");

            // Without a refresh token no new id token can be obtained, and the resulting
            // authorization exception sends callers into the retry or logout handling.
            if (string.IsNullOrWhiteSpace(userAuth.RefreshToken))
            {
                _logger.LogError("User does not have a valid refresh token, cannot refresh id token!");
                throw new BelroriaApiAuthorizationException("User has no refresh token");
            }

            try
            {
                // The key goes in the query string; the body is a form-encoded refresh_token
                // grant.
                string uri = _apiConfig.GoogleTokenUrl + "?key=" + _apiConfig.ApiKey;
                Dictionary<string, string> headers = new Dictionary<string, string>();
                string text = "grant_type=refresh_token&refresh_token=" + userAuth.RefreshToken;
                using (MemoryStream sr = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                {
                    WebRequestorResponse resp = null;
                    try
                    {
                        try
                        {
                            resp = await _webRequestor.Post(uri, headers, "application/x-www-form-urlencoded", Encoding.UTF8.GetByteCount(text), sr, false);
                        }
                        catch (WebRequestorException ex)
                        {
                            // The token endpoint's 400 is treated as a rejected refresh token and
                            // becomes an authorization error directly, instead of a plain 400 API
                            // exception.
                            if (ex.Code == 400)
                                throw new BelroriaApiAuthorizationException("Refresh token is invalid");

                            CheckResponseAndRethrow(ex, uri);
                        }
                    }
                    catch (BelroriaApiNetworkException)
                    {
                        throw;
                    }
                    catch (BelroriaApiException yex)
                    {
                        _logger.LogError(yex, "BelroriaApiException in login method");
                        // A 4xx code such as 404 clears the user and becomes an authorization
                        // error. A 500 is rethrown with the user kept. A missing code fails both
                        // comparisons, so the user is also kept.
                        if (yex.Code >= 400 && yex.Code < 500)
                        {
                            if (_userAuth != null)
                            {
                                _userAuth = null;
                                await Task.Run(() => { ApiCredentialsInvalid?.Invoke(this, new EventArgs()); });
                            }

                            throw new BelroriaApiAuthorizationException("Token update responded with bad request", yex);
                        }

                        throw;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Exception parsing login response JSON");
                        throw new BelroriaApiException("Failed to login, response could not be parsed", ex);
                    }


                    // MapTo writes the new tokens into the userAuth argument. When that argument
                    // is _userAuth, the logged-in user sees them at once.
                    using (Stream respStream = resp.ResponseStream)
                    using (StreamReader sreader = new StreamReader(respStream))
                    {
                        string responseJson = await sreader.ReadToEndAsync();
                        UserAuth resultUA = UserAuth.FromTokenJson(_json, responseJson);
                        resultUA.MapTo(userAuth);
                    }
                }
            }
            catch (BelroriaApiException)
            {
                throw;
            }
            catch (WebRequestorNetworkException ex)
            {
                _logger.LogError(ex, "Http request exception, most likely a network issue");
                throw new BelroriaApiNetworkException("Unable to make HTTP request", ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception trying to get new idToken from refresh token");
                throw new BelroriaApiAuthorizationException("Unable to refresh id token");
            }

            _logger.LogDebug("Got new idToken for user.");
        }

        /// <summary>
        /// Throws before any refresh attempt when nobody is logged in. Otherwise returns "Bearer "
        /// followed by a token that may have just been refreshed.
        /// </summary>
        private async Task<string> GetAuthHeader()
        {
            if (_userAuth == null)
                throw new BelroriaApiAuthorizationException("User not logged in");


            string activeIdToken = await GetActiveIdToken();

            return "Bearer " + activeIdToken;

        }
        /// <summary>
        /// Raised by GetBioData when the user manager reports that the stored user changed.
        /// </summary>
        public event EventHandler SyncUserList;
        /// <summary>
        /// Fetches biometrics, then passes them to the user manager together with the current user.
        /// The event fires only when the manager returns true.
        /// </summary>
        public async Task<BioData> GetBioData()
        {
            try
            {
                BioData response = await JsonGetWithAuth<BioData>(_apiConfig.RootUrl + "/api/v2/secure/user/biometrics/retrieve", false);

                bool changedUser = _userManager.UpdateUser(_userAuth, response);

                if (changedUser)
                    SyncUserList?.Invoke(this, new EventArgs());

                return response;
            }
            catch (BelroriaApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception making GetBioData API call");
                throw new BelroriaApiException("Exception making API call", ex);
            }
        }

        /// <summary>
        /// Builds the request by hand. It needs a logged-in user because GetAuthHeader throws
        /// otherwise, and a 401 or 403 here is not retried.
        /// </summary>
        public async Task<GameDocument> GetGameDocumentByID(string gameID)
        {
            try
            {
                Dictionary<string, string> headers = new Dictionary<string, string>();
                headers.Add("Authorization", await GetAuthHeader());
                AddPlatformHeaders(headers);

                // The body is an anonymous object serialized to JSON with a single gameID
                // property.
                string text = _json.SerializeObject(new { gameID = gameID });
                string uri = _apiConfig.RootUrl + "/api/v2/open/calories/games/document";
                using (MemoryStream sr = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                {
                    WebRequestorResponse resp = null;
                    try
                    {
                        resp = await _webRequestor.Post(uri, headers, "application/json", Encoding.UTF8.GetByteCount(text), sr, false);
                    }
                    catch (WebRequestorException ex)
                    {
                        CheckResponseAndRethrow(ex, uri);
                    }

                    using (Stream respStream = resp.ResponseStream)
                    using (StreamReader sreader = new StreamReader(respStream))
                    {
                        // A deserialization failure gets its own message but ends as the same
                        // exception type as other failures.
                        try
                        {
                            return _json.DeserializeObject<GameDocument>(await sreader.ReadToEndAsync());
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Unable to deserialize game document from response");
                            throw new BelroriaApiException("Unable to deserialize game document from response", ex);
                        }
                    }
                }
            }
            catch (BelroriaApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception getting game document for game id " + gameID);
                throw new BelroriaApiException("Exception getting game document", ex);
            }
        }

        /// <summary>
        /// Takes milliseconds and sends seconds by integer division. Example: 1,500,999 ms becomes
        /// 1500. modified_since is sent unconverted, and only when it is positive.
        /// </summary>
        public async Task<List<Workout>> GetWorkouts(long startDate, long endDate, long? modified_since)
        {
            string url = _apiConfig.RootUrl + "/api/v2/secure/workout/get?fromTime=" + (startDate / 1000).ToString()
                + "&toTime=" + (endDate / 1000).ToString() + "&limit=1000";

            if (modified_since.HasValue && modified_since.Value > 0)
            {
                url += "&last_modified=" + modified_since.Value;
            }

            // The server response is unwrapped to its Documents list.
            ApiResponse<Workout> resp = await JsonGetWithAuth<ApiResponse<Workout>>(url, false);

            return resp.Documents;
        }

        /// <summary>
        /// Installs userAuth before calling GetActiveIdToken, because that method reads _userAuth.
        /// The id token is refreshed only when it is blank or within two minutes of expiry.
        /// </summary>
        public async Task LoginWithRefreshToken(UserAuth userAuth)
        {
            try
            {
                if (_userAuth != null) //already logged in?
                {
                    if (_userAuth.RefreshToken == userAuth.RefreshToken)
                    {
                        _logger.LogDebug("Logging in with refresh token that matches current one... should it be skipped?");
                    }
                    else
                    {
                        _logger.LogDebug("Already logged in, but with a different refresh token.");
                    }
                }

                _userAuth = userAuth;
                await GetActiveIdToken(); //forces refresh of active id token

                if (_userAuth != null)
                {
                    _userManager.UserLogin(_userAuth);
                    await _pluginManager.UserLogin(_userAuth);
                }


                // Raised on every successful call, even when the refresh token matches the one
                // already in use.
                UserChanged?.Invoke(this, _userAuth);
            }
            catch (BelroriaApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception trying to log in with refresh token.");
                // Non-API exceptions are reported as authorization failures.
                throw new BelroriaApiAuthorizationException("Exception trying to log in with refresh token", ex);
            }
        }

        /// <summary>
        /// The refresh is skipped only when the current object has the same LocalId and refresh
        /// token, a non-blank id token, and a later expiry. Example: current expiry 5000, incoming
        /// 4000 keeps the current object. Otherwise the incoming object is force-refreshed and
        /// installed.
        /// </summary>
        public async Task LoginWithUserAuth(UserAuth userAuth, bool allowOffline)
        {

            if (userAuth == null || string.IsNullOrWhiteSpace(userAuth.RefreshToken))
            {
                _logger.LogError("Null or invalid userAuth provided to loginWithUserAuth, user will not be logged in");
                throw new BelroriaApiAuthorizationException("Null or invalid user auth.");
            }

            bool ok = false;
            bool skipped = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(userAuth?.LocalId))
                {
                    if (userAuth?.LocalId == _userAuth?.LocalId)
                    {
                        // If either expiry is null, the lifted > comparison is false, so the
                        // refresh goes ahead.
                        if (_userAuth?.RefreshToken == userAuth?.RefreshToken && !string.IsNullOrWhiteSpace(_userAuth.IdToken) && _userAuth.IdTokenExpiresAt > userAuth.IdTokenExpiresAt)
                        {
                            _logger.LogInformation("The current userAuth object is newer, token refresh will not be forced");
                            skipped = true;
                        }
                    }
                }

                if (!skipped)
                    await UpdateActiveIdTokenOnUserAuth(userAuth, true); //refreshes userAuth, made active below
                ok = true;
            }
            finally
            {
                // Commits when the refresh succeeded or allowOffline is set. With allowOffline, a
                // failed refresh still installs the user, and the exception still propagates once
                // this block finishes.
                if (ok || allowOffline)
                {
                    var oldUA = _userAuth;
                    if (!skipped)
                        _userAuth = userAuth;

                    if (_userAuth != null)
                    {
                        _userManager.UserLogin(_userAuth);
                        await _pluginManager.UserLogin(_userAuth);
                    }


                    // Reference comparison: UserChanged is raised only when a different object
                    // became current. A skipped refresh leaves the old object in place, so no
                    // event fires.
                    if (oldUA != _userAuth)
                    {
                        UserChanged?.Invoke(this, _userAuth);
                    }
                }
            }
        }

        public async Task<UserPreferences> GetUserPreferences()
        {
            try
            {
                UserPreferences response = await JsonGetWithAuth<UserPreferences>(_apiConfig.RootUrl + "/api/v2/secure/user/preferences", false);

                return response;
            }
            catch (BelroriaApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception making GetBioData API call");
                throw new BelroriaApiException("Exception making API call", ex);
            }
        }

        /// <summary>
        /// Exchanges a custom token for a token pair, then finishes through LoginWithRefreshToken
        /// with the account read from the response.
        /// </summary>
        public async Task LoginWithCustomToken(string customToken)
        {

            if (string.IsNullOrEmpty(customToken))
            {
                _logger.LogError("Null or invalid customToken provided to loginWithCustomToken, user will not be logged in");
                throw new BelroriaApiAuthorizationException("Null or invalid custom token.");
            }


            // Asks the custom-token endpoint to return a token pair, which FromCustomTokenJson
            // reads below.
            string text = "{ \"token\": \"" + customToken + "\", \"returnSecureToken\": true }";

            using (MemoryStream sr = new MemoryStream(Encoding.UTF8.GetBytes(text)))
            {
                Dictionary<string, string> headers = new Dictionary<string, string>();
                string uri = _apiConfig.GoogleCustomTokenUrl + "?key=" + _apiConfig.ApiKey;
                WebRequestorResponse resp = null;
                try
                {
                    try
                    {
                        resp = await _webRequestor.Post(uri, headers, "application/json", Encoding.UTF8.GetByteCount(text), sr, false);
                    }
                    catch (WebRequestorException ex)
                    {
                        CheckResponseAndRethrow(ex, uri);
                    }
                }
                catch (BelroriaApiNetworkException)
                {
                    throw;
                }
                catch (BelroriaApiException yex)
                {
                    _logger.LogError(yex, "BelroriaApiException in login method");
                    // Same 4xx rule as in the refresh path: a 4xx code clears any current user,
                    // raises ApiCredentialsInvalid and becomes an authorization error.
                    if (yex.Code >= 400 && yex.Code < 500)
                    {
                        if (_userAuth != null)
                        {
                            _userAuth = null;
                            await Task.Run(() => { ApiCredentialsInvalid?.Invoke(this, new EventArgs()); });
                        }

                        throw new BelroriaApiAuthorizationException("Token update responded with bad request", yex);
                    }

                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception parsing login response JSON");
                    throw new BelroriaApiException("Failed to login, response could not be parsed", ex);
                }

                using (Stream respStream = resp.ResponseStream)
                using (StreamReader sreader = new StreamReader(respStream))
                {
                    string responseJson = await sreader.ReadToEndAsync();
                    // The parsed account is handed to LoginWithRefreshToken, which installs it and
                    // raises UserChanged. Its exceptions propagate unwrapped, because this call
                    // sits outside the try blocks.
                    UserAuth resultUA = UserAuth.FromCustomTokenJson(_json, responseJson);

                    await LoginWithRefreshToken(resultUA);
                }
            }


            _logger.LogDebug("Got new idToken for user.");
        }

        /// <summary>
        /// The user manager is given the outgoing user before the field is cleared. Plugin logout
        /// is waited on synchronously, and then UserChanged is raised with null.
        /// </summary>
        public void LogOut()
        {
            _userManager.UserLogout(_userAuth);
            _userAuth = null;
            _pluginManager.UserLogout().Wait(); //not sure if this is really necessary
            UserChanged?.Invoke(this, _userAuth);
        }

        /// <summary>
        /// The update needs a server-assigned ID, which is set by BeginWorkout.
        /// </summary>
        public async Task UpdateWorkout(Workout workout)
        {
            if (string.IsNullOrWhiteSpace(workout.WorkoutID))
            {
                _logger.LogError("Workout submitted for update has no workout ID.  It cannot be updated.");
                throw new BelroriaApiException("Workout submitted for update has no workout ID.  It cannot be updated.");
            }

            Workout workoutCopy = GetWorkoutWithActivityDelta(workout);
            Workout response = await JsonPostWithAuth<Workout, Workout>(_apiConfig.RootUrl + "/api/v2/secure/workout/update", workoutCopy, false);

            // As with the other workout calls, server values replace local ones only when they are
            // positive.
            if (response.Last_modified > 0)
                workout.Last_modified = response.Last_modified;

            if (response.EndTime > 0)
                workout.EndTime = response.EndTime;

            // The marker advances to the newest activity that was sent, and only after the post
            // succeeds.
            if (workoutCopy.Activity.Count > 0)
            {
                workout.LastActivityTimestampSubmittedToServer = workoutCopy.Activity.Max(x => x.Timestamp);
            }
        }

        /// <summary>
        /// Relies on Activity being in ascending timestamp order. Example: timestamps [1000, 2000,
        /// 3000, 4000] with marker 2000 collect 4000 and 3000, stop at 2000, and add them back as
        /// 3000, 4000. An empty list gives a copy with no activity.
        /// </summary>
        private Workout GetWorkoutWithActivityDelta(Workout workout)
        {
            Workout workoutCopy = workout.CloneWithoutActivity();

            List<CalorieActivity> deltaActivities = new List<CalorieActivity>();

            //get activities after LastActivityTimestampSubmittedToServer in reverse order
            for (int i = workout.Activity.Count - 1; i >= 0; --i)
            {
                CalorieActivity act = workout.Activity[i];

                //No need to go through the entire array, just grab anything after we last tried to submit
                if (act.Timestamp <= workout.LastActivityTimestampSubmittedToServer)
                    break;

                deltaActivities.Add(act);
            }

            //Add it in, in the correct order
            for (int i = deltaActivities.Count - 1; i >= 0; --i)
            {
                workoutCopy.Activity.Add(deltaActivities[i]);
            }


            return workoutCopy;
        }

        public async Task<MLModel> GetMLModel(string gameID, string clientVersion, string platform)
        {
            try
            {
                string url = _apiConfig.RootUrl + "/api/v2/secure/user/mlmodel";

                // Query parameters are added in the order gameId, clientVersion, platform,
                // skipping blank ones. Each is URL-encoded, so "a b" becomes "a+b". The first
                // parameter added gets "?" and the rest get "&".
                bool hasQueryParams = false;
                if (!string.IsNullOrWhiteSpace(gameID))
                {
                    if (!hasQueryParams) //this will always execute for now
                    {
                        url += "?";
                        hasQueryParams = true;
                    }
                    else
                        url += "&";

                    url += "gameId=" + WebUtility.UrlEncode(gameID);
                }
                if (!string.IsNullOrWhiteSpace(clientVersion))
                {
                    if (!hasQueryParams)
                    {
                        url += "?";
                        hasQueryParams = true;
                    }
                    else
                        url += "&";

                    url += "clientVersion=" + WebUtility.UrlEncode(clientVersion);
                }
                if (!string.IsNullOrWhiteSpace(platform))
                {
                    if (!hasQueryParams)
                    {
                        url += "?";
                        hasQueryParams = true;
                    }
                    else
                        url += "&";

                    url += "platform=" + WebUtility.UrlEncode(platform);
                }

                // The time parameter is always added, so the URL always has a query string even
                // when every optional parameter was blank.
                if (!hasQueryParams)
                {
                    url += "?";
                    hasQueryParams = true;
                }
                else
                    url += "&";

                // The UTC time formatted to the minute makes the URL vary over time, so a cached
                // response is not reused indefinitely.
                url += "t=" + DateTime.UtcNow.ToString("yyyy-MM-dd-hh-mm"); // add a cache key to force cache refreshes when this is called

                MLModel response = await JsonGetWithAuth<MLModel>(url, false);

                return response;
            }
            catch (BelroriaApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception making GetBioData API call");
                throw new BelroriaApiException("Exception making API call", ex);
            }
        }

        public async Task<List<string>> GetBlacklistedGameIDs()
        {
            try
            {

                // Unauthenticated GET, so this works while logged out.
                List<string> blacklist = await JsonGet<List<string>>(_apiConfig.RootUrl + "/api/v2/open/gameblacklist", false, false);

                // A null body, such as JSON null, becomes an exception, so callers get either a
                // list or an exception.
                if (blacklist == null)
                    throw new BelroriaApiException("No data retrieved from game blacklist");

                return blacklist;
            }
            catch (BelroriaApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception getting game blacklist");
                throw new BelroriaApiException("Exception getting game blacklist", ex);
            }
        }

        public async Task<List<Watch.WidgetApp>> GetUserWidgetApps()
        {
            try
            {
                // A v3 endpoint under the current user's path; it needs a login and gets the
                // single auth retry from JsonGetWithAuth.
                string url = _apiConfig.RootUrl + "/api/v3/user/me/apps";

                return await JsonGetWithAuth<List<Watch.WidgetApp>>(url, false);
            }
            catch (BelroriaApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception making GetWidgetApps API call");
                throw new BelroriaApiException("Exception making API call", ex);
            }
        }

        public async Task<CombinedWidgetAppData> GetWidgetAppData()
        {
            try
            {
                // Same pattern as GetUserWidgetApps: API exceptions pass through unchanged, and
                // anything else is wrapped.
                var response = await JsonGetWithAuth<CombinedWidgetAppData>(_apiConfig.RootUrl + "/api/v3/user/me/apps/all/widgetdata", false);

                return response;
            }
            catch (BelroriaApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception getting widget app data from API");
                throw new BelroriaApiException("Failed to get widget app data from API", ex);
            }
        }
    }
}
