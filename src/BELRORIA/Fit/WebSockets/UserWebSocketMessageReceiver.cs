/*
 * Keeps one authenticated websocket open while a user is logged in and turns each incoming message
 * into a typed event. Start runs a background loop (RunAsync). While logged in, the loop calls
 * ReceiveAsync, which connects with the current ID token and reads until the socket closes or
 * fails; the loop then waits and tries again. Dispatch parses each complete message and raises the
 * matching event. _running ends the whole loop on Stop. _connection is linked to it and remade for
 * each connection, so a user change drops only the live socket and the loop reconnects with the
 * new token.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Models.WebSocketMessages;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace BELRORIA.Fit.WebSockets
{
    /// <summary>
    /// Keeps a websocket open to the BELRORIA push service for the logged-in user and raises each
    /// pushed message as its typed event. Every frame is {"type": "&lt;message class&gt;", "data": {...}}.
    /// The connection is remade when the user changes or the socket drops.
    /// </summary>
    public class UserWebSocketMessageReceiver : IWebSocketReceiver,
        IWebSocketMessageReceiver<UserProfileChanged>, IWebSocketMessageReceiver<UserWorkoutChanged>,
        IWebSocketMessageReceiver<UserSettingsChanged>, IWebSocketMessageReceiver<GlobalWidgetAppDataChangeMessage>,
        IWebSocketMessageReceiver<UserWidgetAppDataChangeMessage>, IWebSocketMessageReceiver<NotificationUserMessage>,
        IWebSocketMessageReceiver<AppListChange>
    {
        /// <summary>
        /// Wait before reconnecting after a connection ends while logged in; while logged out the
        /// loop instead rechecks every 1000 ms.
        /// </summary>
        private const int RECONNECT_DELAY_MS = 5000;

        private readonly ILogger _logger;
        private readonly IBelroriaApiConfig _config;
        private readonly IBelroriaApiService _api;
        private readonly IJsonSerializer _json;
        private CancellationTokenSource _running;
        /// <summary>
        /// Replaced on every connect and linked to _running, so Stop also aborts a live connection,
        /// while cancelling this alone ends only that connection.
        /// </summary>
        private CancellationTokenSource _connection;

        private event EventHandler<UserProfileChanged> _profileChanged;
        private event EventHandler<UserWorkoutChanged> _workoutChanged;
        private event EventHandler<UserSettingsChanged> _settingsChanged;
        private event EventHandler<GlobalWidgetAppDataChangeMessage> _globalWidgetDataChanged;
        private event EventHandler<UserWidgetAppDataChangeMessage> _userWidgetDataChanged;
        private event EventHandler<NotificationUserMessage> _notification;
        private event EventHandler<AppListChange> _appListChanged;

        /// <summary>
        /// Each interface's MessageReceived is implemented explicitly over its own private event,
        /// so a subscriber holding this object as one IWebSocketMessageReceiver&lt;T&gt; gets only
        /// messages of that T.
        /// </summary>
        event EventHandler<UserProfileChanged> IWebSocketMessageReceiver<UserProfileChanged>.MessageReceived { add => _profileChanged += value; remove => _profileChanged -= value; }
        event EventHandler<UserWorkoutChanged> IWebSocketMessageReceiver<UserWorkoutChanged>.MessageReceived { add => _workoutChanged += value; remove => _workoutChanged -= value; }
        event EventHandler<UserSettingsChanged> IWebSocketMessageReceiver<UserSettingsChanged>.MessageReceived { add => _settingsChanged += value; remove => _settingsChanged -= value; }
        event EventHandler<GlobalWidgetAppDataChangeMessage> IWebSocketMessageReceiver<GlobalWidgetAppDataChangeMessage>.MessageReceived { add => _globalWidgetDataChanged += value; remove => _globalWidgetDataChanged -= value; }
        event EventHandler<UserWidgetAppDataChangeMessage> IWebSocketMessageReceiver<UserWidgetAppDataChangeMessage>.MessageReceived { add => _userWidgetDataChanged += value; remove => _userWidgetDataChanged -= value; }
        event EventHandler<NotificationUserMessage> IWebSocketMessageReceiver<NotificationUserMessage>.MessageReceived { add => _notification += value; remove => _notification -= value; }
        event EventHandler<AppListChange> IWebSocketMessageReceiver<AppListChange>.MessageReceived { add => _appListChanged += value; remove => _appListChanged -= value; }

        public UserWebSocketMessageReceiver(ILogger<UserWebSocketMessageReceiver> logger, IBelroriaApiConfig config, IBelroriaApiService api, IJsonSerializer json)
        {
            _logger = logger;
            _config = config;
            _api = api;
            _json = json;
            // A user change cancels the live connection (null before the first connect), and
            // RunAsync treats that as an ended connection and reconnects.
            _api.UserChanged += (s, e) => _connection?.Cancel();
        }

        public void Start()
        {
            // A second Start while running is ignored. The token is captured before Task.Run, so
            // Stop, which nulls _running, still reaches this loop.
            if (_running != null) return;
            _running = new CancellationTokenSource();
            var token = _running.Token;
            Task.Run(() => RunAsync(token));
        }

        public void Stop()
        {
            _running?.Cancel();
            _running = null;
        }

        private async Task RunAsync(CancellationToken running)
        {
            while (!running.IsCancellationRequested)
            {
                // A connection failure is only logged unless Stop was called, and that includes
                // the cancellation caused by a user change; once stopping, the exception is not
                // caught here and ends RunAsync.
                try
                {
                    if (_api.IsLoggedIn)
                        await ReceiveAsync(running);
                }
                catch (Exception e) when (!running.IsCancellationRequested)
                {
                    _logger.LogWarning($"Websocket connection ended: {e.Message}");
                }
                try
                {
                    // Cancelling _running during the wait throws TaskCanceledException, which is
                    // swallowed so the while condition ends the loop.
                    await Task.Delay(_api.IsLoggedIn ? RECONNECT_DELAY_MS : 1000, running);
                }
                catch (TaskCanceledException)
                {
                }
            }
        }

        private async Task ReceiveAsync(CancellationToken running)
        {
            _connection = CancellationTokenSource.CreateLinkedTokenSource(running);
            var token = _connection.Token;
            using (var socket = new ClientWebSocket())
            {
                // The token is fetched on each connect, so a reconnect after a user change
                // authenticates as the new user.
                socket.Options.SetRequestHeader("Authorization", "Bearer " + await _api.GetActiveIdToken());
                var uri = new UriBuilder(_config.WebSocketsRootUrl.TrimEnd('/') + "/ws");
                // An https or wss root maps to wss and anything else, such as http, to ws;
                // TrimEnd('/') stops a trailing slash from doubling before /ws.
                uri.Scheme = uri.Scheme == "https" || uri.Scheme == "wss" ? "wss" : "ws";
                await socket.ConnectAsync(uri.Uri, token);
                _logger.LogInformation("Websocket connected");
                var buffer = new byte[8192];
                while (socket.State == WebSocketState.Open)
                {
                    using (var message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        // A message may arrive in several frames, appended until EndOfMessage; a
                        // 20000-byte message comes as reads of 8192, 8192 and 3616 bytes into one
                        // stream.
                        do
                        {
                            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                            message.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);
                        // A close frame ends this connection normally; RunAsync then waits and
                        // reconnects.
                        if (result.MessageType == WebSocketMessageType.Close) return;
                        Dispatch(Encoding.UTF8.GetString(message.ToArray()));
                    }
                }
            }
        }

        /// <summary>
        /// The type string must equal the C# class name, since the cases use nameof, and the data
        /// object is turned back into JSON text for the injected serializer. A missing type falls
        /// to the default case. Bad JSON, a failed deserialization or a subscriber that throws is
        /// caught and logged, so one bad message never ends the connection.
        /// </summary>
        private void Dispatch(string text)
        {
            try
            {
                var envelope = JObject.Parse(text);
                var data = envelope["data"]?.ToString();
                switch ((string)envelope["type"])
                {
                    case nameof(UserProfileChanged): _profileChanged?.Invoke(this, _json.DeserializeObject<UserProfileChanged>(data)); break;
                    case nameof(UserWorkoutChanged): _workoutChanged?.Invoke(this, _json.DeserializeObject<UserWorkoutChanged>(data)); break;
                    case nameof(UserSettingsChanged): _settingsChanged?.Invoke(this, _json.DeserializeObject<UserSettingsChanged>(data)); break;
                    case nameof(GlobalWidgetAppDataChangeMessage): _globalWidgetDataChanged?.Invoke(this, _json.DeserializeObject<GlobalWidgetAppDataChangeMessage>(data)); break;
                    case nameof(UserWidgetAppDataChangeMessage): _userWidgetDataChanged?.Invoke(this, _json.DeserializeObject<UserWidgetAppDataChangeMessage>(data)); break;
                    case nameof(NotificationUserMessage): _notification?.Invoke(this, _json.DeserializeObject<NotificationUserMessage>(data)); break;
                    case nameof(AppListChange): _appListChanged?.Invoke(this, _json.DeserializeObject<AppListChange>(data)); break;
                    default: _logger.LogWarning($"Unknown websocket message {envelope["type"]}"); break;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to handle websocket message");
            }
        }
    }
}
