/*
 * Sends GET and POST requests through HttpClient and tracks whether the configured API host can be
 * reached. Before each request, CheckDNS resolves the target host with a timeout and caches
 * successful lookups per host in a static dictionary. The request is then sent, failures are
 * turned into WebRequestorException or WebRequestorNetworkException, and the headers and body are
 * copied into a WebRequestorResponse. A request to the API host then sets a static flag: down
 * after a network exception, up otherwise. When that flag is down, CheckInternetUp probes the
 * API's /status endpoint under a lock, at most once every 20 seconds unless forced.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Collections.Generic;
using BELRORIA.Fit.Core.Interfaces;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Linq;
using System.Threading;
// A service for making HTTP requests to the back-end server
namespace BELRORIA.Fit.Core.Services
{
	public class HttpWebRequestor : IWebRequestor, IConnectionChecker
	{
		/// <summary>
		/// Seconds a successful lookup stays in _resolvedHosts before CheckDNS resolves that host
		/// again.
		/// </summary>
		private const int DNS_TEST_CACHE_SECONDS = 60; // 1 minute
		private const int DNS_RESOLVE_TIMEOUT_MS = 10000; // 10 seconds

		/// <summary>
		/// Used only by clients that the _httpClient fallback builds, not by an injected client.
		/// </summary>
		private const int HTTP_REQUEST_TIMEOUT_SECONDS = 60;


		private IBelroriaApiConfig _apiConfig { get; set; }
		private ILogger _logger { get; set; }
		private HttpClient _innerHttpClient { get; set; }

		/// <summary>
		/// Returns the injected client when there is one; otherwise every access builds a fresh
		/// client with gzip/deflate decompression and the 60-second timeout, and that client is not
		/// stored.
		/// </summary>
		HttpClient _httpClient
		{
			get
			{
				if (_innerHttpClient != null)
					return _innerHttpClient;

				var handler = new HttpClientHandler()
				{
					AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
				};
				
				return new HttpClient(handler)
				{
					Timeout = TimeSpan.FromSeconds(HTTP_REQUEST_TIMEOUT_SECONDS)
				};
			}
		}
		

		public HttpWebRequestor(ILogger<HttpWebRequestor> logger, HttpClient httpClient, IBelroriaApiConfig apiConfig)
		{
			_logger = logger;
			_innerHttpClient = httpClient;
			_apiConfig = apiConfig;

			// The field is static, so every instance compares against the host of the most
			// recently constructed one; it is lowercased so that SetInternetUp and SetInternetDown
			// match hosts without regard to case.
			_apiHost = new Uri(_apiConfig.RootUrl).Host.ToLower();
		}

		/// <summary>
		/// Throws WebRequestorException for an unparseable URI and WebRequestorNetworkException
		/// when the host does not resolve within the timeout. It returns without a lookup while the
		/// host's last success is under 60 seconds old. Only successes are recorded, so a host
		/// whose lookup failed is resolved again on the next call.
		/// </summary>
		private async Task CheckDNS(string uri)
		{
			string host;
			Uri httpUri;

			// Check if URI is good
			try
			{
				httpUri = new Uri(uri);
				host = httpUri.DnsSafeHost;
			}
			catch(Exception)
			{
				_logger.LogError($"GET Failed to parse URI {uri}");

				throw new WebRequestorException($"GET Failed to parse URI {uri}", null);
			}

			// Testing DNS more than once upon initial request failure can cause web requests to take ~30 seconds each...
			// Test/fail DNS once then keep testing DNS for a while to not delay attempted http requests
			if (!_resolvedHosts.TryGetValue(host, out DateTime resolutionDate) || (DateTime.Now - resolutionDate).TotalSeconds >= DNS_TEST_CACHE_SECONDS)
			{
				try
				{
					var dnsTask = Dns.GetHostAddressesAsync(httpUri.DnsSafeHost);

					try
					{
						var timeoutTask = Task.Delay(DNS_RESOLVE_TIMEOUT_MS);

						// Whichever task finishes first wins; on a timeout the DNS task keeps
						// running and its outcome is ignored.
						if (await Task.WhenAny(dnsTask, timeoutTask) == dnsTask)
						{
							// call task results to rethrow any exceptions
							var resolvedHostIps = dnsTask.Result;

							// Mark good dns for caching so DNS is not resolved for every web request (if it fails)
							_resolvedHosts.TryRemove(host, out resolutionDate);
							// Remove then add replaces the old timestamp: a host resolved 70
							// seconds ago gets the current time, and lookups are skipped for the
							// next 60 seconds.
							_resolvedHosts.TryAdd(host, DateTime.Now);

							_logger.LogInformation($"Successfully resolved host {host}");
						}
						else
						{
							throw new WebRequestorNetworkException($"DNS timed out resolving host {host}", null);
						}
					}
					catch (AggregateException ex)
					{
						// Reading Result wraps a lookup failure in AggregateException; the first
						// inner exception is rethrown so that the SocketException handler below
						// can classify it.
						if (ex.InnerExceptions.Count > 0)
							throw ex.InnerExceptions[0];
						else
							throw new WebRequestorNetworkException($"Failed to resolve host {host} for unknown reason", null);
					}
				}
				catch (WebRequestorException)
				{
					// Lets the timeout and unknown-reason exceptions thrown above pass through
					// without being wrapped again by the generic handler.
					throw;
				}
				catch (SocketException ex)
				{
					_logger.LogError(ex, $"Http request failed to resolve host {host}");
					throw new WebRequestorNetworkException($"Http request failed to resolve host {host} because {ex.Message}", ex);
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, $"Unknown exception trying to resolve host {host} for http request");
					throw new WebRequestorNetworkException($"Http request failed to resolve host {host}", ex);
				}
				
			}
		}

		/// <summary>
		/// Returns the status, the response headers and the body; a 304 is returned rather than
		/// thrown. Any other non-success code throws with the body as its message. Network
		/// failures, including DNS failures and timeouts, mark the API host down; every other
		/// outcome marks it up, even an HTTP error.
		/// </summary>
		public async Task<WebRequestorResponse> Get(string uri, Dictionary<string, string> headers, bool preferDirectStream = false)
		{
			bool internetDown = false;

			try
			{
				await CheckDNS(uri);

				try
				{
					using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
					{

						foreach (var key in headers.Keys)
						{
							request.Headers.Add(key, headers[key]);
						}

						// The key match is exact and case-sensitive, and gzip is requested only
						// when the caller supplied no Accept-Encoding.
						if (!headers.Keys.Any(x => x == "Accept-Encoding"))
						{
							request.Headers.Add("Accept-Encoding", "gzip");
						}

						HttpResponseMessage response = await _httpClient.SendAsync(request);

						if (!response.IsSuccessStatusCode && (int)response.StatusCode != 304)
						{
							var content = await response.Content.ReadAsStringAsync();
							throw new WebRequestorException(content, (int)response.StatusCode, null);
						}

						// Only response headers are copied, not content headers such as
						// Content-Type; multiple values are joined with commas, so values a and b
						// become "a,b".
						var responseHeaders = new Dictionary<string, string>();

						foreach (var header in response.Headers)
						{
							responseHeaders.Add(header.Key, String.Join(",", header.Value));
						}

						Stream responseStream;

						// The direct stream reads from the live response, which is left undisposed
						// so the caller can still read it.
						if (preferDirectStream)
						{
							var stream = await response.Content.ReadAsStreamAsync();

							responseStream = stream;
						}
						else
						{
							// Buffers the whole body so the response can be disposed here; the
							// returned MemoryStream starts at position 0.
							var bytes = await response.Content.ReadAsByteArrayAsync();

							var resultStream = new MemoryStream(bytes);
							resultStream.Seek(0, SeekOrigin.Begin);
							response.Dispose();

							responseStream = resultStream;
						}


						var result = new WebRequestorResponse((int)response.StatusCode, responseHeaders, responseStream);

						return result;
					}
					
				}
				catch (HttpRequestException ex)
				{
					// A SocketException underneath means the connection itself failed, so this
					// becomes a network exception and marks the host down.
					if (ex?.InnerException?.GetType() == typeof(SocketException))
					{
						throw new WebRequestorNetworkException("Nertwork connection problems", ex);
					}

					_logger.LogInformation($"GET request error! InnerExceptionType: {ex?.InnerException?.GetType().Name}");

					if (ex?.InnerException?.GetType() == typeof(WebException))
					{
						// The code passed here is the WebExceptionStatus value, not an HTTP status
						// code.
						throw new WebRequestorException("GET failed", (int)(ex.InnerException as WebException).Status, ex);
					}

					throw new WebRequestorException("GET failed", ex);
				}
				catch (WebRequestorException)
				{
					throw;
				}
				catch(TaskCanceledException)
				{
					// HttpClient reports its timeout as a TaskCanceledException, so this counts as
					// a network failure.
					throw new WebRequestorNetworkException("GET (probably) timed out", null);
				}
				catch (Exception ex)
				{

					throw new WebRequestorException("GET failed", ex);
				}
			}
			catch (WebRequestorNetworkException)
			{
				// Recorded for the finally block, which runs after success and after every
				// exception.
				internetDown = true;
				throw;
			}
			finally
			{
				if (internetDown)
					SetInternetDown(uri);
				else
					SetInternetUp(uri);
			}

		}

		/// <summary>
		/// Follows the same flow as Get and sends input as the body. Unlike Get, every non-success
		/// status throws, 304 included.
		/// </summary>
		public async Task<WebRequestorResponse> Post(string uri,
			Dictionary<string, string> headers,
			string mediaType,
			int contentLength,
			Stream input,
			bool preferDirectStream = false)
		{
			bool internetDown = false;

			try
			{
				await CheckDNS(uri);

				try
				{
					using (var request = new HttpRequestMessage(HttpMethod.Post, uri))
					{
						var streamContent = new StreamContent(input);
						streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mediaType);
						// The declared length comes from contentLength and not from the stream, so
						// the caller must pass the stream's actual byte count.
						streamContent.Headers.ContentLength = contentLength;
						request.Content = streamContent;
						

						foreach (var key in headers.Keys)
						{
							request.Headers.Add(key, headers[key]);
						}

						if (!headers.Keys.Any(x => x == "Accept-Encoding"))
						{
							request.Headers.Add("Accept-Encoding", "gzip");
						}

						HttpResponseMessage response = await _httpClient.SendAsync(request);

						if (!response.IsSuccessStatusCode)
						{
							var content = await response.Content.ReadAsStringAsync();
							throw new WebRequestorException(content, (int)response.StatusCode, null);
						}

						var responseHeaders = new Dictionary<string, string>();

						foreach (var header in response.Headers)
						{
							responseHeaders.Add(header.Key, String.Join(",", header.Value));
						}

						Stream responseStream;

						if (preferDirectStream)
						{
							var stream = await response.Content.ReadAsStreamAsync();

							responseStream = stream;
						}
						else
						{
							var bytes = await response.Content.ReadAsByteArrayAsync();

							var resultStream = new MemoryStream(bytes);
							resultStream.Seek(0, SeekOrigin.Begin);
							response.Dispose();

							responseStream = resultStream;
						}


						var result = new WebRequestorResponse((int)response.StatusCode, responseHeaders, responseStream);

						return result;
					}

				}
				catch (HttpRequestException ex)
				{
					if (ex?.InnerException?.GetType() == typeof(SocketException))
					{
						throw new WebRequestorNetworkException("Nertwork connection problems", ex);
					}

					_logger.LogInformation($"POST request error! InnerExceptionType: {ex?.InnerException?.GetType().Name}");

					if (ex?.InnerException?.GetType() == typeof(WebException))
					{
						throw new WebRequestorException("POST failed", (int)(ex.InnerException as WebException).Status, ex);
					}

					throw new WebRequestorException("POST failed", ex);
				}
				catch (WebRequestorException)
				{
					throw;
				}
				catch (TaskCanceledException)
				{
					throw new WebRequestorNetworkException("POST (probably) timed out", null);
				}
				catch (Exception ex)
				{
					throw new WebRequestorException("POST failed", ex);
				}
			}
			catch (WebRequestorNetworkException)
			{
				internetDown = true;
				throw;
			}
			finally
			{
				if (internetDown)
					SetInternetDown(uri);
				else
					SetInternetUp(uri);
			}
		}


		/// <summary>
		/// Maps each host name to its last successful DNS resolution time and is shared by all
		/// instances.
		/// </summary>
		private static ConcurrentDictionary<string, DateTime> _resolvedHosts = new ConcurrentDictionary<string, DateTime>();

		/// <summary>
		/// Starts false, so the first CheckInternetUp call performs a real probe.
		/// </summary>
		private static bool _internetWasUp = false;

		/// <summary>
		/// Makes concurrent CheckInternetUp callers wait for one probe instead of each starting
		/// their own.
		/// </summary>
		private static SemaphoreSlim _internetCheckLock = new SemaphoreSlim(1, 1);
		/// <summary>
		/// MinValue makes the first unforced check always probe, because the elapsed time far
		/// exceeds 20 seconds.
		/// </summary>
		private static DateTime _lastInternetCheck = DateTime.MinValue;


		/// <summary>
		/// Changes the shared flag only when sourceUri's host matches the API host; a URI that does
		/// not parse is ignored.
		/// </summary>
		private void SetInternetDown(string sourceUri)
		{
			try
			{
				var uri = new Uri(sourceUri);

				if (_apiHost == uri.Host.ToLower())
				{
					_logger.LogWarning("Web request found the internet down");
					_internetWasUp = false;
				}
			}
			catch { }
			
		}

		private void SetInternetUp(string sourceUri)
		{
			try
			{
				var uri = new Uri(sourceUri);

				if (_apiHost == uri.Host.ToLower())
				{
					_logger.LogWarning("Web request found the internet up");
					_internetWasUp = true;
				}
			}
			catch { }

		}

		/// <summary>
		/// Succeeds when DNS resolves and GET /status on RootUrl's scheme, host and port completes
		/// within 10 seconds; the path of RootUrl is dropped.
		/// </summary>
		private async Task CheckSiteConnection()
		{
			// This will throw an exception if the API host is unreachable
			await CheckDNS(_apiConfig.RootUrl);

			var apiBaseUrl = new Uri(_apiConfig.RootUrl);

			try
			{
				using (var wc = new TimeoutWebClient(ONLINE_REQUEST_TIMEOUT_MS))
				{
					using (var stream = wc.OpenRead($"{apiBaseUrl.Scheme}://{apiBaseUrl.Host}:{apiBaseUrl.Port}/status"))
					{ }
				}
			}
			catch (WebException ex)
			{
				// Any HTTP answer below 500, such as a 404, proves the server is reachable and
				// counts as success. A 503, or a failure with no response at all (where the
				// comparison with null is false), rethrows.
				if ((int?)(ex?.Response as HttpWebResponse)?.StatusCode < 500)
				{
					return;
				}

				throw;
			}
		}

		/// <summary>
		/// Returns the cached flag when it is up, or when an unforced call comes within 20 seconds
		/// of the last probe; otherwise it probes and stores the result. For example, an unforced
		/// call 12 seconds after a failed probe gives 12000 &lt; 20000 and returns false without
		/// probing.
		/// </summary>
		public async Task<bool> CheckInternetUp(bool force = false)
		{
			await _internetCheckLock.WaitAsync();

			try
			{

				if (_internetWasUp)
				{
					return _internetWasUp;
				}

				// Only perform this check once every 20 seconds unless outside calling class asks for a forced recheck bypassing the recheck period
				// This aims to make UI more responsive while not bombarding the internet connection unnecessarily
				// If force is true then _lastInternetCheck gets updated every time. Normally it does not get updated except after a full CheckInternetUp call
				if (!force)
				{
					var msFromLastCheck = (DateTime.Now - _lastInternetCheck).TotalMilliseconds;

					if (msFromLastCheck < BAD_CONNECTION_RECHECK_MS)
					{
						return _internetWasUp;
					}

				}

				try
				{
					await CheckSiteConnection();
					_internetWasUp = true;
					_logger.LogInformation("Internet checker found the internet back up");

				}
				catch (Exception ex)
				{
					_logger.LogWarning($"Internet check failed: {ex.Message}");
					_internetWasUp = false;
				}
				finally
				{
					// This runs even when the probe throws, so a failure starts a new 20-second
					// wait.
					_lastInternetCheck = DateTime.Now;
				}

				return _internetWasUp;

			}
			finally
			{
				_internetCheckLock.Release();
			}
		}

		/// <summary>
		/// Reads the cached flag without probing or taking the lock.
		/// </summary>
		public bool LastInternetCheck => _internetWasUp;


		private const int BAD_CONNECTION_RECHECK_MS = 20000; // Give the API 20 seconds to recover after a bad request, can cause the UI to infinitely loop without this

		/// <summary>
		/// Timeout for the /status probe, applied to each request by TimeoutWebClient.
		/// </summary>
		private const int ONLINE_REQUEST_TIMEOUT_MS = 10000;
		private static string _apiHost;

		/// <summary>
		/// Sets WebRequest.Timeout, in milliseconds, on every request this client creates.
		/// </summary>
		class TimeoutWebClient : WebClient
		{
			int _timeoutMs;

			public TimeoutWebClient(int timeoutMs)
			{
				_timeoutMs = timeoutMs;

			}

			protected override WebRequest GetWebRequest(Uri uri)
			{
				var request = base.GetWebRequest(uri);
				request.Timeout = _timeoutMs;
				return request;
			}
		}
	}
}
