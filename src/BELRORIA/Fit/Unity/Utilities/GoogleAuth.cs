/*
 * Signs a player in with Google in the system browser, then trades the resulting Google ID token
 * for a backend login. Login builds an instance and calls Run, which starts two 60-minute watchdog
 * delays and runs RunLocalWebServer on the thread pool. RunLocalWebServer binds an HttpListener on
 * a random localhost port, opens the Google authorization page with a PKCE challenge and a state
 * value, and waits for the browser redirect. ProcessListenerRequest checks the state, exchanges
 * the code through Authenticate, and returns the parsed token; Login then posts it to the backend.
 * The listener thread and StopRequest share _listener, _stop and the PKCE fields, and StopRequest
 * is reached through the watchdog continuations.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Services;
using BELRORIA.Fit.Unity.Exceptions;
using BELRORIA.Fit.Unity.Models;

namespace BELRORIA.Fit.Unity.Utilities
{
    /// <summary>
    /// Logs BELRORIA in a web browser and grabs a Google ID Token using Google OpenID Connect.
    /// 
    /// Google OpenID Connect Docs: https://developers.google.com/identity/protocols/OpenIDConnect
    /// </summary>
    internal class GoogleAuth
    {
        /// <summary>
        /// One serializer is shared by every instance. It parses the Google token reply, the
        /// backend reply and backend error bodies.
        /// </summary>
        private static IJsonSerializer _json = new NewtonsoftSerializer();

        /// <summary>
        /// Bound in RunLocalWebServer and set to null by StopRequest or when the wait loop ends;
        /// the wait loop stops once it sees null.
        /// </summary>
        private HttpListener _listener;
        /// <summary>
        /// PKCE secret, sent only in the code exchange. Its SHA-256 hash goes to the browser as the
        /// challenge, so the exchange succeeds only if this same value is posted back.
        /// </summary>
        private string _codeVerifier;
        /// <summary>
        /// Random value that the redirect echoes back. A callback is accepted only while this is
        /// non-null and equal to the callback's state.
        /// </summary>
        private string _state;
        /// <summary>
        /// Must be identical in the authorization URL and in the token exchange, so it is built
        /// once after the port is bound and reused.
        /// </summary>
        private string _redirectUri;
        /// <summary>
        /// Already URL-encoded: %20 is the space between the two scopes.
        /// </summary>
        private string _requestedScope = "email%20profile";
        /// <summary>
        /// Set only by StopRequest. Both loops in RunLocalWebServer check it between iterations,
        /// not while GetContextAsync is pending.
        /// </summary>
        private bool _stop;
        /// <summary>
        /// Owned by the caller. Cancelling it completes the second watchdog in Run, which cancels
        /// _httpListenerCanceller and so leads to StopRequest.
        /// </summary>
        private CancellationTokenSource _cancellationToken;
        /// <summary>
        /// Cancelling this completes the first watchdog delay in Run, whose continuation calls
        /// StopRequest; it is the one switch that tears the listener down.
        /// </summary>
        private CancellationTokenSource _httpListenerCanceller = new CancellationTokenSource();

        /// <summary>
        /// Login sets this right after construction. RunLocalWebServer and ProcessListenerRequest
        /// log through it, so it must be set before Run.
        /// </summary>
        private ILogger _logger;

        public GoogleAuth(CancellationTokenSource cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Cancelling here completes Run's first watchdog delay, whose continuation then calls
        /// StopRequest.
        /// </summary>
        ~GoogleAuth()
        {
            _httpListenerCanceller?.Cancel();
        }

        /// <summary>
        /// Runs the whole sign-in: a browser login for a Google ID token, then an exchange of that
        /// token with the backend. Returns true only when the backend answered and the login was
        /// raised. An unexpected exception while reading the backend reply is logged and reported
        /// through OnFailure.
        /// </summary>
        internal static async Task<bool> Login(ILogger logger, IBelroriaApiConfig apiConfig, IWebRequestor webRequestor,
            Action<string, UserAuth> RaiseLoginAction, Action<string, User> RaiseSwitchUserAction,
            CancellationTokenSource cancellationToken,
            Action OnSuccess, Action<string> OnFailure)
        {
            // Build Google Login task
            GoogleAuth googleAuth = new GoogleAuth(cancellationToken);
            
            // A TaskCanceledException from any stage ends up in the first catch below and reports
            // LOGIN_ABORTED_ERROR. Any other exception that escapes reports UNKNOWN_LOGIN_ERROR.
            try
            {
                googleAuth._logger = logger; 

                // Run Google Login task
                GoogleTokenResponse authToken = null;
                try
                {
                    // Run gives null when the wait loop ends without a token, for example after
                    // StopRequest clears the listener. It throws when the code exchange fails.
                    // Either way authToken stays null.
                    authToken = await googleAuth.Run();
                }
                catch (TaskCanceledException) { throw; }
                catch (Exception ex)
                {
                    logger.LogError("An error occurred during Google token request! " + ex.ToString());
                }

                // Make sure Google response is valid
                if (authToken == null)
                {
                    OnFailure?.Invoke("UNKNOWN_LOGIN_ERROR");
                    return false;
                }

                // Build authentication request
                string url = apiConfig.GoogleAuthProviderLoginUrl + "?key=" + apiConfig.ApiKey;
                // Empty: the request sends no extra headers, and the API key travels in the query
                // string.
                System.Collections.Generic.Dictionary<string, string> headers = new System.Collections.Generic.Dictionary<string, string>();
                string providerId = "google.com";
                // The Google ID token is nested as a form-encoded postBody string inside the JSON
                // body, next to the fixed providerId.
                string postData = "{\"requestUri\":\"http://localhost\",\"postBody\":\"id_token=" + authToken.id_token + "&providerId=" + providerId + "\",\"returnIdpCredential\":true,\"returnSecureToken\":true}";
                byte[] contentBytes = Encoding.UTF8.GetBytes(postData);
                using (MemoryStream contentStream = new MemoryStream(contentBytes))
                {
                    WebRequestorResponse wrr = null;
                    try
                    {
                        // The length is counted in UTF-8 bytes, which matches contentBytes, not in
                        // characters.
                        wrr = await webRequestor.Post(url, headers, "application/json", Encoding.UTF8.GetByteCount(postData), contentStream, false);
                        using (StreamReader streamReader = new StreamReader(wrr.ResponseStream))
                        {
                            var userAuth = UserAuth.FromWebJson(_json, await streamReader.ReadToEndAsync());

                            // Report login
                            logger.LogInformation("Raising login");
                            // Reached only when the reply parsed into a UserAuth; a parse
                            // exception goes to the generic catch below.
                            RaiseLoginAction?.Invoke("UnityService", userAuth);

                            logger.LogInformation("Login raised");

                            // Queued to the main thread because, after the awaits, this code may
                            // be running on a thread-pool thread.
                            OnSuccess?.InvokeOnMainThread();

                            // Returning here skips the cancel at the end of the method, so both
                            // watchdog delays keep running until they expire or the caller
                            // cancels.
                            return true;
                        }
                    }
                    catch (TaskCanceledException) { throw; }
                    catch (WebRequestorException httpWebEx)
                    {
                        logger.LogError("WebRequestor error! " + httpWebEx.ToString());

                        // If the inner exception is not a UnityWebRequestorException, this
                        // dereferences null. That exception escapes to the outer catch, which
                        // reports UNKNOWN_LOGIN_ERROR.
                        string webResp = (httpWebEx.InnerException as UnityWebRequestorException).Response;

                        logger.LogError("Resp: " + webResp);

                        try
                        {
                            // When the error body parses, the player sees the backend's own
                            // message. A body that fails to parse, or that has no error object,
                            // falls through to UNKNOWN_LOGIN_ERROR.
                            GoogleErrorResponse errorResponse = _json.DeserializeObject<GoogleErrorResponse>(webResp);
                            OnFailure?.InvokeOnMainThread(errorResponse.error.message);
                        }
                        catch (Exception ex2)
                        {
                            logger.LogError("An error occurred while parsing return message! " + ex2.ToString());

                            OnFailure?.InvokeOnMainThread("UNKNOWN_LOGIN_ERROR");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogError("An unhandled exception occurred during login! " + ex.ToString());

                        OnFailure?.InvokeOnMainThread("UNKNOWN_LOGIN_ERROR");
                    }
                }
            }
            catch (TaskCanceledException)
            {
                logger.LogInformation("Google Login task was cancelled!");

                OnFailure?.InvokeOnMainThread("LOGIN_ABORTED_ERROR");
            }
            catch (Exception ex)
            {
                logger.LogError("An unknown exception occurred in Google Login task. " + ex.ToString());

                OnFailure?.InvokeOnMainThread("UNKNOWN_LOGIN_ERROR");
            }

            // Reached only after a handled failure or a cancellation, because the null-token path
            // and the success path return earlier. The null check covers the case where the
            // caller's cancellation has already set the canceller to null.
            googleAuth._httpListenerCanceller?.Cancel();
            return false;
        }

        private async Task<GoogleTokenResponse> RunLocalWebServer()
        {
            Random rand = new Random();

            while (!_stop)
            {
                try
                {
                    // URI setup
                    _listener = new HttpListener();
                    // Random.Next excludes its upper bound, so ports run from 49215 to 65534. A
                    // port that is taken makes Start throw HttpListenerException, and the loop
                    // tries another port.
                    int port = rand.Next(49215, 65535);
                    string listenUri = "http://localhost:" + port + "/";
                    _listener.Prefixes.Add(listenUri);
                    _listener.Start();

                    // Create our URIs
                    _redirectUri = listenUri + "belroria/auth";
                    break;
                }
                catch (TaskCanceledException) { throw; }
                catch (HttpListenerException)
                {
                    // Attempt to abort the request if it's hanging already
                    try {
                        // Stop on a listener that failed to start may itself throw, hence the
                        // empty catch. The next iteration creates a fresh HttpListener.
                        _listener.Stop();
                    } catch { /* this entire try catch is just to kill the last instances of this listener if it's busy */ }

                    Thread.Sleep(10);

                    // Loop and attempt to listen on new port
                    continue;
                }
            }

            // Verifier and state both come from CryptoUtils with the argument 32 and are kept on
            // the instance for the callback.
            _codeVerifier = CryptoUtils.RandomDataBase64URL(32);
            _state = CryptoUtils.RandomDataBase64URL(32);
            // The challenge is the unpadded Base64URL form of the verifier's SHA-256, which is
            // what code_challenge_method=S256 in the URL declares.
            string codeChallenge = CryptoUtils.Base64URLEncodeNoPadding(CryptoUtils.SHA256(_codeVerifier));

            // OpenURL opens the system default browser.
            UnityEngine.Application.OpenURL(UnityConfig.Resolve("https://accounts.google.com/o/oauth2/v2/auth") +
                "?client_id=" + "GOOGLE_CLIENT_ID_PLACEHOLDER" +
                "&access_type=offline" +
                "&redirect_uri=" + _redirectUri +
                "&response_type=code" + 
                "&scope=" + _requestedScope + 
                "&code_challenge=" + codeChallenge +
                "&code_challenge_method=S256" +
                "&state=" + _state);

            _logger.LogInformation("Listener started listening!");

            GoogleTokenResponse googleToken = null;

            // A request that returns null, because of a wrong path or a wrong state, keeps the
            // loop going. Only a token, a stop, cancellation or an exception ends it.
            while (!_cancellationToken.IsCancellationRequested && !_stop && _listener != null && _listener.IsListening && googleToken == null)
            {
                try
                {
                    // Waits with no timeout. StopRequest ends the wait by stopping the listener,
                    // and this surfaces as an exception here.
                    HttpListenerContext context = await _listener.GetContextAsync();
                    googleToken = await this.ProcessListenerRequest(context);
                }
                // Typically thrown when BSIPA unloads this plugin (BS closed or plugin update)
                catch (ObjectDisposedException)
                {
                    _logger.LogInformation("Listener aborted! (ObjectDisposed)");
                    // Turned into a cancellation so that Login reports LOGIN_ABORTED_ERROR instead
                    // of an unknown error.
                    throw new TaskCanceledException();
                }
                // Typically thrown when player aborts login task
                catch (TaskCanceledException)
                {
                    _logger.LogInformation("Listener aborted! (TaskCancelled)");
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogInformation("Exception in local web server! " + ex.ToString());
                    // Rethrown through Run's task. Login logs it and treats the token as missing.
                    throw;
                }
            }

            _logger.LogInformation("Stopping listener!");
            _listener = null;
            return googleToken;
        }

        /// <summary>
        /// Posts the form-encoded exchange body to Google's token endpoint, resolved through
        /// UnityConfig, and returns the raw JSON. The body is written and read with the blocking
        /// request and response calls.
        /// </summary>
        private async Task<string> Authenticate(byte[] postData)
        {
            var googleReq = (HttpWebRequest)WebRequest.Create(UnityConfig.Resolve("https://www.googleapis.com/oauth2/v4/token"));
            googleReq.Method = "POST";
            googleReq.Host = "www.googleapis.com";
            googleReq.ContentType = "application/x-www-form-urlencoded";
            // ContentLength must equal the number of bytes written below, which is the ASCII byte
            // count of the body.
            googleReq.ContentLength = postData.Length;

            using (Stream stream = googleReq.GetRequestStream())
            {
                stream.Write(postData, 0, postData.Length);
            }

            string respJson = "";
            using (HttpWebResponse response = (HttpWebResponse)googleReq.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    _logger.LogInformation(string.Format("Error: {0}, Status: {1} ({2})", response.StatusCode, response.StatusCode, response.StatusDescription));
                    // An empty string is the failure signal; ProcessListenerRequest turns it into
                    // an exception.
                    return "";
                }
                using (Stream responseStream = response.GetResponseStream())
                {
                    // Pipes the stream to a higher level stream reader with the required encoding format. 
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        respJson = reader.ReadToEnd();
                    }
                }
            }

            return respJson;
        }

        /// <summary>
        /// Gives a token only for a matching callback on the /belroria/auth path. It returns null
        /// for other paths or a wrong state so the wait loop continues, and it throws when the
        /// exchange fails.
        /// </summary>
        private async Task<GoogleTokenResponse> ProcessListenerRequest(HttpListenerContext context)
        {
            string resource = context.Request.Url.AbsolutePath;
            if (resource == "/belroria/auth")
            {
                string state = context.Request.QueryString.Get("state");
                // A callback without a state query value yields null, which never equals a set
                // _state.
                if (_state == null || !string.Equals(state, _state, StringComparison.Ordinal))
                {
                    _logger.LogInformation("Auth callback with unexpected state received!");
                    context.Response.StatusCode = 400;
                    // Closing the output stream sends the 400 response to the browser.
                    context.Response.OutputStream.Close();
                    return null;
                }

                try
                {
                    // The Redirect below replaces this status once the exchange succeeds.
                    context.Response.StatusCode = 200;
                    string code = context.Request.QueryString.Get("code");

                    // Parse authentication code from response
                    var postData = Encoding.ASCII.GetBytes("code=" + code +
                     "&client_id=" + "GOOGLE_CLIENT_ID_PLACEHOLDER" +
                     "&client_secret=" + "GOOGLE_CLIENT_SECRET_PLACEHOLDER" +
                     "&redirect_uri=" + _redirectUri +
                     "&grant_type=" + "authorization_code" +
                     "&code_verifier=" + _codeVerifier);

                    // The code_verifier posted here must be the one whose hash was sent in the
                    // authorization URL, and redirect_uri must match it exactly.
                    var respJson = await Authenticate(postData);

                    if (respJson == "")
                    {
                        throw new Exception("A token error occurred, contact BELRORIA support.");
                    }

                    // Respond back to browser with a success page
                    context.Response.Redirect(UnityConfig.Resolve("https://app.example/"));
                    // The browser is redirected before the token JSON is parsed, so a parse
                    // failure below still leaves the browser on the redirect page.
                    context.Response.OutputStream.Close();

                    return _json.DeserializeObject<GoogleTokenResponse>(respJson);
                }
                catch (TaskCanceledException) { throw; }
                catch (Exception ex)
                {
                    _logger.LogInformation("An error occurred while processing listener request! " + ex.ToString());
                }
                // Reached only when the exchange or the parsing failed. Clearing the PKCE values
                // makes any later callback fail the state check, and the thrown exception ends
                // RunLocalWebServer.
                _codeVerifier = null;
                _state = null;
                _redirectUri = null;
                throw new Exception("Unknown error, contact BELRORIA support.");
            }
            else
            {
                _logger.LogInformation("Invalid resource \"" + resource + "\" requested!");
                // Unknown paths get a 404 and null, which leaves the listener waiting for the real
                // callback.
                context.Response.StatusCode = 404;
            }

            context.Response.OutputStream.Close();

            return null;
        }

        /// <summary>
        /// Can run from a watchdog continuation on another thread while RunLocalWebServer waits.
        /// Calling it again is harmless: a second Cancel does nothing, and _listener is already
        /// null.
        /// </summary>
        private void StopRequest()
        {
            _stop = true;

            if (_httpListenerCanceller != null) _httpListenerCanceller?.Cancel();

            if (_listener != null)
            {
                // Stopping the listener ends a pending GetContextAsync in RunLocalWebServer.
                _listener.Stop();
                _listener = null;
            }

            _redirectUri = null;
            _codeVerifier = null;
            _state = null;
        }

        /// <summary>
        /// The first delay completes when 60 minutes pass or when _httpListenerCanceller is
        /// cancelled, and ContinueWith runs in both cases. The second delay does the same for the
        /// caller's token. Example: the caller cancels after 2 minutes, so the second delay ends,
        /// the canceller is cancelled, the first delay ends, and StopRequest stops the listener.
        /// </summary>
        private Task<GoogleTokenResponse> Run()
        {
            _ = Task.Delay(TimeSpan.FromMinutes(60), _httpListenerCanceller.Token).ContinueWith(tsk =>
            {
                StopRequest();
            });

            _ = Task.Delay(TimeSpan.FromMinutes(60), _cancellationToken.Token).ContinueWith(tsk =>
            {
                _httpListenerCanceller.Cancel();
                // Set to null after cancelling, so later readers must check for null, as Login and
                // StopRequest do.
                _httpListenerCanceller = null;
            });

            // RunLocalWebServer runs on the thread pool, which is why Login queues its callbacks
            // to the main thread.
            return Task.Run(RunLocalWebServer);
        }
    }
}
