/*
 * Signs in with Google's device-code flow, in which the player approves the sign-in with a short
 * code on another device. RequestUserCode is a Unity coroutine that posts the client id and scopes
 * and stores the device-code reply. CheckRequestStatus reads that stored reply, so it must run
 * after a successful RequestUserCode. It posts the device code to the token endpoint, and while
 * Google reports the request as pending it waits the given interval and starts a fresh copy of
 * itself on the shared MonoBehaviour. StopRequest sets a flag that the next poll checks before
 * sending.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Unity.Models;

namespace BELRORIA.Fit.Unity.Utilities
{
	internal class GoogleShortcodeAuth
    {
		private static IJsonSerializer _json = new BELRORIA.Fit.Core.Services.NewtonsoftSerializer();

		/// <summary>
		/// Null until RequestUserCode succeeds. CheckRequestStatus reads device_code, expires_in
		/// and interval from it.
		/// </summary>
		private GoogleDeviceCodeResponse _deviceCodeResponse;

		/// <summary>
		/// Checked only at the start of each poll, so a request already sent still completes and
		/// can still report success.
		/// </summary>
		private bool _stop;

		public void StopRequest()
		{
			_stop = true;
		}

		public IEnumerator RequestUserCode(Action<GoogleDeviceCodeResponse> OnSuccess, Action<Exception> OnError = null)
		{
			// Put builds a request with an upload handler for the form string; the method is
			// switched to POST before sending.
			using (var wr = UnityWebRequest.Put("https://oauth2.googleapis.com/device/code", "client_id=" + "GOOGLE_CLIENT_ID_PLACEHOLDER" + "&scope=" + "email%20profile"))
			{
				wr.method = "POST";
				wr.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");

				yield return wr.SendWebRequest();

				try
				{
					// Network errors, HTTP errors and non-200 replies each throw a distinct
					// exception carrying the response text. The catch passes it to OnError, and no
					// reply is stored.
					if (wr.isNetworkError)
					{
						throw new BELRORIA.Fit.Unity.Exceptions.UnityNetworkErrorOccurredException(wr.error, new Exception(wr.downloadHandler.text));
					}
					else if (wr.isHttpError)
					{
						throw new BELRORIA.Fit.Unity.Exceptions.UnityHttpErrorOccurredException(wr.error, new Exception(wr.downloadHandler.text));
					}
					else if (wr.responseCode != 200)
                    {
						throw new BELRORIA.Fit.Unity.Exceptions.UnityHttpRequestFailedException(wr.error, new Exception(wr.downloadHandler.text));
                    }

					// A reply that fails to deserialize also goes to OnError.
					_deviceCodeResponse = _json.DeserializeObject<GoogleDeviceCodeResponse>(wr.downloadHandler.text);
					OnSuccess?.Invoke(_deviceCodeResponse);
				}
				catch (Exception ex)
				{
					OnError?.Invoke(ex);
				}
			}
		}

		public IEnumerator CheckRequestStatus(DateTime startTime, Action<GoogleTokenResponse> OnSuccess, Action<Exception> OnError = null)
		{
			if (_stop)
			{
				OnError?.Invoke(new Exception("Google token request was stopped!"));
				yield break;
			}

			// https://developers.google.com/identity/protocols/OAuth2ForDevices#step-5-handle-the-authorization-server-response
			using (var wr = UnityWebRequest.Put("https://oauth2.googleapis.com/token", "client_id=" + "GOOGLE_CLIENT_ID_PLACEHOLDER" + "&client_secret=" + "GOOGLE_CLIENT_SECRET_PLACEHOLDER" + "&code=" + _deviceCodeResponse.device_code + "&grant_type=" + "http://oauth.net/grant_type/device/1.0"))
			{
				wr.method = "POST";
				wr.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");

				yield return wr.SendWebRequest();

				// Set only when a failure is not a pending state. A pending reply arrives as an
				// HTTP error but still falls through to the parsing below.
				bool failed = false;
				try
				{

					if (wr.isNetworkError)
					{
						throw new BELRORIA.Fit.Unity.Exceptions.UnityNetworkErrorOccurredException(wr.error, new Exception(wr.downloadHandler.text));
					}
					else if (wr.isHttpError)
					{
						throw new BELRORIA.Fit.Unity.Exceptions.UnityHttpErrorOccurredException(wr.error, new Exception(wr.downloadHandler.text));
					}
					else if (wr.responseCode != 200)
					{
						throw new BELRORIA.Fit.Unity.Exceptions.UnityHttpRequestFailedException(wr.error, new Exception(wr.downloadHandler.text));
					}
				}
				catch (Exception ex)
				{
					if (!IsPending(wr.downloadHandler.text))
					{
						failed = true;
						OnError?.Invoke(ex);
					}
				}

				if (failed)
				{
					yield break;
				}


				var googleTokenResponse = _json.DeserializeObject<GoogleTokenResponse>(wr.downloadHandler.text);
				// A pending error field means the player hasn't finished yet, so polling repeats every
				// interval seconds. The deadline stops one interval short of expiry; for example,
				// expires_in 1800 with interval 5 allows new polls up to 1795 seconds.
				if (googleTokenResponse.error != null)
				{
					if (!IsPending(wr.downloadHandler.text))
					{
						OnError?.Invoke(new Exception("Google token request failed: " + googleTokenResponse.error));
						yield break;
					}
					// Try again until timeout if it's just the Google user's flow that is incomplete
					if (DateTime.UtcNow < startTime + TimeSpan.FromSeconds(this._deviceCodeResponse.expires_in - this._deviceCodeResponse.interval))
					{
						yield return new WaitForSeconds(this._deviceCodeResponse.interval);
						// Each retry is a new coroutine on the shared singleton with the original
						// startTime, so the deadline does not move; this coroutine then ends.
						MonoSingleton<SharedMonoBehaviour>.Instance.StartCoroutine(this.CheckRequestStatus(startTime, OnSuccess, OnError));
					}
					else
					{
						OnError?.Invoke(new Exception("Google token request timed out!"));
						yield break;
					}
				}
				else
				{
					OnSuccess?.Invoke(googleTokenResponse);
				}
			}
		}

		/// <summary>
		/// True only for authorization_pending and slow_down, the two error codes that mean keep
		/// polling. A body that fails to parse counts as not pending.
		/// </summary>
		private static bool IsPending(string body)
		{
			try
			{
				var response = _json.DeserializeObject<GoogleTokenResponse>(body);
				return response != null && (response.error == "authorization_pending" || response.error == "slow_down");
			}
			catch (Exception)
			{
				return false;
			}
		}

	}
}
