using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Unity.Exceptions;
using BELRORIA.Fit.Unity.Utilities;

namespace BELRORIA.Fit.Unity.Services
{
	/// <summary>
	/// Requests start as coroutines on the Unity main thread. Replies are unpacked on a thread-pool
	/// task, and the callbacks run there too.
	/// </summary>
	public class UnityWebRequestor : IWebRequestor
	{
		public UnityWebRequestor(ILogger<UnityWebRequestor> logger)
		{
			_logger = logger;
		}

		/// <summary>
		/// Header keys are matched case-sensitively, so "content-encoding" in lowercase is treated
		/// as no encoding.
		/// </summary>
		private Stream DecompressStream(MemoryStream stream, Dictionary<string, string> headers)
		{
			switch (CoreServiceManager.runtimePlatform)
			{
				case RuntimePlatform.WindowsPlayer:
				case RuntimePlatform.WindowsEditor:
					if (headers.ContainsKey("Content-Encoding"))
					{
						var contentEncoding = headers["Content-Encoding"];
						// Only the exact values "gzip" and "deflate" are unwrapped. Any other
						// value returns the raw stream.
						if (contentEncoding == "gzip")
							return new GZipStream(stream, CompressionMode.Decompress);
						else if (contentEncoding == "deflate")
							return new DeflateStream(stream, CompressionMode.Decompress);
					}
					// No decompression needed; regurgitate...
					return stream;

				// This platform only gets gzip decompression after checking the stream header
				case RuntimePlatform.Android:
					if (headers.ContainsKey("Content-Encoding"))
					{
						var contentEncoding = headers["Content-Encoding"];
						if (contentEncoding == "gzip")
						{
							// Here gzip is unwrapped only if the body starts with the gzip magic
							// bytes. A body shorter than two bytes, or one without the magic, is
							// returned as is even though the header says gzip.
							if (stream.Length >= 2)
							{
								int firstByte = stream.ReadByte();
								int secondByte = stream.ReadByte();
								// Rewinds so the gzip reader or the caller starts from the first
								// byte.
								stream.Seek(0, SeekOrigin.Begin);
								// First two bytes in a gzip stream must be
								// 1f 8b
								if (firstByte == 31 && secondByte == 139)
									return new GZipStream(stream, CompressionMode.Decompress);
							}
						}
						else
							_logger.LogWarning($"Unsupported encoding type: {contentEncoding}");
					}
					return stream;

				// Return unmodified stream on other platforms.
				default:
					return stream;
			}
		}

		/// <summary>
		/// The caller's headers go on first. Accept-Encoding: gzip is added only when the caller
		/// set no key spelled exactly "Accept-Encoding".
		/// </summary>
		private void ProcessRequestHeaders(UnityWebRequest wr, Dictionary<string, string> headers)
		{
			foreach (var header in headers.Keys)
			{
				wr.SetRequestHeader(header, headers[header]);
			}

			if (!headers.Keys.Any(x => x == "Accept-Encoding"))
				wr.SetRequestHeader("Accept-Encoding", "gzip");
		}

		/// <summary>
		/// Copies the headers into a new dictionary. Joining a one-element array returns that value
		/// unchanged, and a null input gives an empty dictionary.
		/// </summary>
		private Dictionary<string, string> ProcessResponseHeaders(Dictionary<string, string> headers)
		{
			var splitHeaders = new Dictionary<string, string>();

			if (headers == null)
			{
				_logger.LogError("Response headers were null!");
				return splitHeaders;
			}

			foreach (var header in headers)
			{
				var headerValue = header.Value;

				splitHeaders.Add(header.Key, string.Join(",", new string[] { headerValue }));
			}

			return splitHeaders;
		}

		/// <summary>
		/// Every argument is read from the request before its using block disposes it, and the task
		/// uses only these values.
		/// </summary>
		private void RaiseRequestCallbacks(string uri, string method, Dictionary<string, string> headers, byte[] data, int responseCode, bool isNetworkError, bool isHttpError, string error, Action<WebRequestorResponse> OnRequestSuccess, Action<WebRequestorException> OnRequestFailed)
		{
			//Decompress stream using a new thread.
			Task.Run(() =>
			{
				bool raised = false;
				try
				{
					var responseHeaders = ProcessResponseHeaders(headers);

					var stream = DecompressStream(new MemoryStream(data), responseHeaders);
					// On success the stream is passed on undisposed, and the receiver owns it. On
					// failure the body is read as text into the exception, and the reader disposes the
					// stream.
					if (isNetworkError == false && isHttpError == false)
					{
						raised = true;
						OnRequestSuccess?.Invoke(new WebRequestorResponse(responseCode, responseHeaders, stream));
						return;
					}

					using (StreamReader responseReader = new StreamReader(stream))
					{
						var body = responseReader.ReadToEnd();
						raised = true;
						// A network error maps to WebRequestorNetworkException with the status in the
						// message. An HTTP error maps to WebRequestorException, which carries the
						// response code.
						if (isNetworkError == true)
							OnRequestFailed?.Invoke(new WebRequestorNetworkException($"Network error during {method} request to {uri}. StatusCode: {responseCode}", new UnityWebRequestorException(error, body)));
						else
							OnRequestFailed?.Invoke(new WebRequestorException($"HTTP error during {method} request to {uri}.", responseCode, new UnityWebRequestorException(error, body)));
					}
				}
				catch (Exception ex) when (!raised)
				{
					OnRequestFailed?.Invoke(new WebRequestorException($"Error reading response of {method} request to {uri}.", responseCode, new UnityWebRequestorException(ex.Message, string.Empty)));
				}
			});
		}

		/// <summary>
		/// Will process a given GET request to its end.
		/// </summary>
		private System.Collections.IEnumerator ProcessGetRequest(string uri, Dictionary<string, string> headers, Action<WebRequestorResponse> OnRequestSuccess, Action<WebRequestorException> OnRequestFailed)
		{
			using (UnityWebRequest wr = UnityWebRequest.Get(uri))
			{
				//Apply headers
				ProcessRequestHeaders(wr, headers);

				//Wait for request to complete
				yield return wr.SendWebRequest();

                //Raise callbacks
                RaiseRequestCallbacks(uri, wr.method, wr.GetResponseHeaders(), wr.downloadHandler.data, (int)wr.responseCode, wr.isNetworkError, wr.isHttpError, wr.error, OnRequestSuccess, OnRequestFailed);
			}
		}

		/// <summary>
		/// Will process a given POST request to its end.
		/// </summary>
		private System.Collections.IEnumerator ProcessPostRequest(string uri, Dictionary<string, string> headers, string mediaType, int contentLength, Stream input, Action<WebRequestorResponse> OnRequestSuccess, Action<WebRequestorException> OnRequestFailed)
		{
			// A single Read fills the buffer, and the bytes are decoded as UTF-8 because the
			// request below takes the body as a string.
			var bytes = new byte[contentLength];
			input.Read(bytes, 0, contentLength);
			var stringContent = Encoding.UTF8.GetString(bytes);
			// Put sends the string as a raw body, and the method is then switched to POST.
			// UnityWebRequest.Post would form-encode a string body instead.
			using (UnityWebRequest wr = UnityWebRequest.Put(uri, stringContent))
			{
				wr.method = "POST";
				// Set after Put so that it replaces the content type Put assigned.
				wr.uploadHandler.contentType = mediaType;
				//Apply headers
				ProcessRequestHeaders(wr, headers);

				//Wait for request to complete
				yield return wr.SendWebRequest();

                //Raise callbacks
                RaiseRequestCallbacks(uri, wr.method, wr.GetResponseHeaders(), wr.downloadHandler.data, (int)wr.responseCode, wr.isNetworkError, wr.isHttpError, wr.error, OnRequestSuccess, OnRequestFailed);
			}
		}

        /// <summary>
        /// Waits for the Unity MainThread and then performs a GET request, returning the result.
        /// </summary>
        /// <returns>WebRequestorResponse</returns>
        /// <param name="uri">The URI to GET</param>
        /// <param name="headers">The headers to be provided with the GET request</param>
        public async Task<WebRequestorResponse> Get(string uri, Dictionary<string, string> headers, bool preferDirectStream = false)
		{
			WebRequestorException exception = null;
			var promise = new TaskCompletionSource<WebRequestorResponse>();

			//Unity web requests must be made on the Unity thread
			UnityExtensions.InvokeOnMainThread(() => {
				//Start the request as a coroutine
				SharedMonoBehaviour.Instance.StartCoroutine(ProcessGetRequest(uri, headers, (WebRequestorResponse response) => {
					promise.SetResult(response);
				}, (WebRequestorException error) => {
					// The exception is stored before SetResult, so it is visible once the await
					// resumes.
					exception = error;
					promise.SetResult(null);
				}));
			});
			// There is no timeout. This completes only when one of the two callbacks runs.
			var response = await promise.Task;
			if (exception != null)
				throw exception;
			return response;
		}

		/// <summary>
		/// Waits for the Unity MainThread and then performs a POST request, returning the result.
		/// </summary>
		/// <returns>WebRequestorResponse</returns>
		/// <param name="uri">The URI to POST to</param>
		/// <param name="headers">The headers to be provided with the POST request</param>
		public async Task<WebRequestorResponse> Post(string uri, Dictionary<string, string> headers, string mediaType, int contentLength, Stream input, bool preferDirectStream = false)
		{
			WebRequestorException exception = null;
			var promise = new TaskCompletionSource<WebRequestorResponse>();

			//Unity web requests must be made on the Unity thread
			UnityExtensions.InvokeOnMainThread(() => {
				//Start the request as a coroutine
				SharedMonoBehaviour.Instance.StartCoroutine(ProcessPostRequest(uri, headers, mediaType, contentLength, input, (WebRequestorResponse response) => {
					promise.SetResult(response);
				}, (WebRequestorException error) => {
					// The exception is stored before SetResult, so it is visible once the await
					// resumes.
					exception = error;
					promise.SetResult(null);
				}));
			});
			var response = await promise.Task;
			if (exception != null)
				throw exception;
			return response;
		}
		private ILogger _logger;
	}
}
