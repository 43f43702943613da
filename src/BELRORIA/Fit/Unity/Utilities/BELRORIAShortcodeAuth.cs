/*
 * Runs a shortcode login. A GET to the code endpoint returns a shortcode, poll interval, expiry
 * and device code, which go to the caller for display. The method then waits one interval, POSTs
 * both codes to the token endpoint, and repeats until a token comes back, the expiry passes or the
 * token source is cancelled. A token goes to the login action and the success callback; every
 * other outcome ends in the failure callback with an error key.
 */
namespace BELRORIA.Fit.Unity.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging;

    using Newtonsoft.Json;

    using BELRORIA.Fit.Core.Interfaces;
    using BELRORIA.Fit.Core.Models;
    using BELRORIA.Fit.Unity.Exceptions;

    class BELRORIAShortcodeAuth
    {
        /// <summary>
        /// Returns true only when a token was obtained; failures are reported through OnFailure and
        /// a false result instead of being thrown.
        /// </summary>
        internal static async Task<bool> Login(ILogger logger,
            IBelroriaApiConfig apiConfig, IWebRequestor webRequestor, IPlatformVersionProvider versionProvider, IJsonSerializer json,
            Action<string, string> RaiseLoginAction,
            Action<string, User> RaiseSwitchUserAction,
            CancellationTokenSource cancellationToken,
            Action<BELRORIAShortcodeResponse>? OnReceivedShortcode = null,
            Action? OnSuccess = null,
            Action<string>? OnFailure = null)
        {
            string url = apiConfig.RootUrl + "/api/v2/open/auth/code";
            // These headers go only on the code request; the token polls send an empty header set.
            Dictionary<string, string> headers = new Dictionary<string, string>()
            {
                { "X-Belroria-App-Identifier", versionProvider.AppIdentifier},
                { "X-Belroria-App-Version", versionProvider.AppVersion},
                { "X-Belroria-Sdk-Version", versionProvider.SdkVersion},
                { "X-Belroria-Platform", versionProvider.Platform}
            };

            WebRequestorResponse resp = null;
            try
            {
                resp = await webRequestor.Get(url, headers);

                using (StreamReader responseReader = new StreamReader(resp.ResponseStream))
                {
                    string jsonResponse = await responseReader.ReadToEndAsync();
                    logger.LogInformation("Got response!");

                    // A body that deserializes to null throws below, and the general handler turns
                    // that into UNKNOWN_LOGIN_ERROR.
                    BELRORIAShortcodeResponse shortcodeResp = json.DeserializeObject<BELRORIAShortcodeResponse>(jsonResponse)!;
                    if (shortcodeResp == null)
                    {
                        throw new Exception("Unable to parse BELRORIA shortcode response!");
                    }

                    OnReceivedShortcode?.InvokeOnMainThread(shortcodeResp);

                    bool shortcodeExpired = false;
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        // The interval is used as milliseconds: 5000 waits five seconds before
                        // every poll, including the first. Cancelling the source makes the delay
                        // throw TaskCanceledException, reported as LOGIN_ABORTED_ERROR.
                        await Task.Delay(shortcodeResp.interval, cancellationToken.Token);

                        try
                        {
                            string customToken = await CheckShortcodeStatus(logger, apiConfig, webRequestor, shortcodeResp);
                            // A null result means status 204 (not yet redeemed). An empty body
                            // from any other status also keeps the loop polling.
                            if (!string.IsNullOrEmpty(customToken))
                            {
                                logger.LogInformation("Shortcode was successfully redeemed!");

                                // The login action runs directly on the current thread with a
                                // fixed service name, before the success callback is queued
                                // through InvokeOnMainThread.
                                RaiseLoginAction?.Invoke("UnityService", customToken);

                                OnSuccess?.InvokeOnMainThread();

                                return true;
                            }
                        }
                        catch
                        {
                            throw;
                        }

                        // Expiry is read as Unix milliseconds and checked only after a poll. With
                        // expiry 1000 ms ahead and a 400 ms interval, polls run at 400, 800 and
                        // 1200 ms; a token returned by the 1200 ms poll still counts.
                        if (DateTimeOffset.Now.ToUnixTimeMilliseconds() >= shortcodeResp.expires)
                        {
                            shortcodeExpired = true;
                            break;
                        }
                    }

                    // The loop also ends without expiry when cancellation is requested after a
                    // poll and before the next delay, and that path reports UNKNOWN_LOGIN_ERROR.
                    if (shortcodeExpired)
                    {
                        OnFailure?.InvokeOnMainThread("ERROR_SHORTCODE_EXPIRED");
                    }
                    else
                    {
                        OnFailure?.InvokeOnMainThread("UNKNOWN_LOGIN_ERROR");
                    }
                }
            }
            catch (TaskCanceledException)
            {
                logger.LogInformation("Google Login task was cancelled!");
                OnFailure?.InvokeOnMainThread("LOGIN_ABORTED_ERROR");
            }
            catch (WebRequestorException e)
            {
                logger.LogError("WebRequestor error! " + e.ToString());

                // The server's error body from the inner exception is passed on as the failure
                // key.
                string errorMessage = (e.InnerException as UnityWebRequestorException)!.Response;
                try
                {
                    logger.LogError("Resp: " + errorMessage);

                    OnFailure?.InvokeOnMainThread(errorMessage);
                }
                catch (Exception ex)
                {
                    logger.LogError("An error occurred while parsing WebRequestorException return message! " + ex.ToString());
                    OnFailure?.InvokeOnMainThread("UNKNOWN_LOGIN_ERROR");
                }
            }
            catch (Exception e)
            {
                logger.LogError("An unhandled exception occurred during login! " + e.ToString());
                OnFailure?.InvokeOnMainThread("UNKNOWN_LOGIN_ERROR");
            }

            return false;
        }

        /// <summary>
        /// Makes one token request; the body is read whole before the status is checked, so the
        /// response stream is consumed either way.
        /// </summary>
        private static async Task<string> CheckShortcodeStatus(ILogger logger, IBelroriaApiConfig apiConfig, IWebRequestor webRequestor, BELRORIAShortcodeResponse shortcodeResp)
        {
            string url = apiConfig.RootUrl + "/api/v2/open/auth/token";
            Dictionary<string, string> headers = new Dictionary<string, string>();

            WebRequestorResponse resp = null;
            try
            {
                // The byte count sent with the request comes from the same UTF-8 encoding as the
                // body stream, so the declared length matches the bytes sent.
                string json = @"{ ""shortcode"": """ + shortcodeResp.shortcode + @""", ""devicecode"": """ + shortcodeResp.devicecode + @""" }";
                using (var bodyStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
                {
                    resp = await webRequestor.Post(url, headers, "application/json", System.Text.Encoding.UTF8.GetByteCount(json), bodyStream);

                    using (StreamReader responseReader = new StreamReader(resp.ResponseStream))
                    {
                        string jsonResponse = await responseReader.ReadToEndAsync();

                        if (resp.Code == 204)
                        {
                            // Shortcode not yet redeemed
                            return null;
                        }

                        // Any other status that reaches here without an exception returns its raw
                        // body, and the caller treats a non-empty body as the token.
                        return jsonResponse;
                    }
                }
            }
            catch
            {
                throw;
            }
        }
    }
}
