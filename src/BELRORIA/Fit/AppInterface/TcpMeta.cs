using System;
using System.Net.Sockets;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using System.Net;
using System.Collections.Concurrent;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
namespace BELRORIA.Fit.AppInterface
{
    /// <summary>
    /// One instance runs in only one role, chosen by _isServer; server-only and client-only fields
    /// stay unused in the other role.
    /// </summary>
    public class TcpMeta : BasicPipeMeta, IPipeMeta, IDisposable
    {
        /// <summary>
        /// Milliseconds a client waits before retrying after ConnectAsync fails.
        /// </summary>
        const int CLIENT_RETRY_DELAY = 5000;
        /// <summary>
        /// Milliseconds, and longer than POLL_INTERVAL_MS, which allows overlapping ping rounds.
        /// </summary>
        const int PING_TIMEOUT = 20000;

        const int LISTENER_PORT = 11010;

        /// <summary>
        /// Held for a whole SendMessage call, so broadcasts go out one at a time in call order.
        /// </summary>
        private object _mutex = new object();

        /// <summary>
        /// Used only in server mode; the accept loop stops once Dispose stops it.
        /// </summary>
        TcpListener _listener;
        /// <summary>
        /// Set only in client mode; null while disconnected or between reconnect attempts.
        /// </summary>
        TcpClient _client;
        /// <summary>
        /// Checked by the accept, read, poll and reconnect loops; clearing it makes each one stop
        /// at its next check.
        /// </summary>
        bool _isRunning;
        IJsonSerializer _json;
        /// <summary>
        /// Cancels pending reconnect delays when the client is stopped; StartClient replaces it on
        /// each start.
        /// </summary>
        CancellationTokenSource _clientCancel;
        /// <summary>
        /// Server-side list of live connections; reads and writes lock on the list itself.
        /// </summary>
        List<TcpClient> _connectedClients = new List<TcpClient>();

        Queue<Tuple<TcpMsgType, byte[]>> _messageQueue = new Queue<Tuple<TcpMsgType, byte[]>>();

        /// <summary>
        /// Holds one entry per live connection. DisconnectClient uses the removal of this entry to
        /// decide whether to reconnect, so only the first disconnect of a connection can schedule a
        /// reconnect.
        /// </summary>
        ConcurrentDictionary<TcpClient, PingTracker> _pingTrackers = new ConcurrentDictionary<TcpClient, PingTracker>();

        private const int POLL_INTERVAL_MS = 5000;

        private event EventHandler _connectedAsClient;
        public event EventHandler ConnectedAsClient
        {
            add
            {
                _connectedAsClient += value;
                // Subscribers added after the client has connected are called at once, so they
                // don't miss the event; this invokes the whole delegate, so earlier subscribers
                // run again as well.
                if (_client != null && _client.Connected && !_isServer && _isRunning) _connectedAsClient?.Invoke(this, new EventArgs());
            }
            remove
            {
                _connectedAsClient -= value;
            }
        }

        /// <summary>
        /// Server mode starts the listener and accept loop; client mode goes through StartClient.
        /// Either failure is logged and rethrown, so construction fails. Both modes then start the
        /// ping poll loop.
        /// </summary>
        public TcpMeta(ILogger<TcpMeta> baseLogger, IJsonSerializer json, PipeActionDictionary actDict, bool isServer) : base(baseLogger, json, actDict, isServer)
        {
            _json = json;
            if (_isServer)
            {
                try
                {
                    // Must be set before BeginServerAccept, which returns at once if the instance
                    // isn't running.
                    _isRunning = true;
                    _listener = new TcpListener(IPAddress.Loopback, LISTENER_PORT);
                    _listener.Start();
                    BeginServerAccept();
                }
                catch (System.Exception e)
                {
                    _logger.LogError(e, $"Failed to initialize TcpListener on port {LISTENER_PORT}");
                    throw;
                }
            }
            else
            {
                try
                {
                    StartClient();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Failed to begin client");
                    throw;
                }
            }

            //Begin all client polling
            PollClients();
        }

        /// <summary>
        /// Does nothing in server mode or when already stopped. Canceling the token stops pending
        /// reconnect delays from calling BeginClient, and the current connection is closed without
        /// scheduling a reconnect.
        /// </summary>
        public void StopClient()
        {
            if (_isServer) return;
            if (!_isRunning) return;
            _logger.LogInformation("TcpMeta stopping as client");
            _isRunning = false;
            _clientCancel.Cancel();
            if (_client != null)
            {
                _logger.LogInformation("StopClient: client is not null, disconnecting current client");
                DisconnectClient(_client, false);
            }
        }

        public void StartClient()
        {
            if (_isServer) return;
            if (_isRunning) return;
            _logger.LogInformation("TcpMeta starting as client");
            // A canceled CancellationTokenSource can't be reused, so each start gets a new one.
            _clientCancel = new CancellationTokenSource();
            _isRunning = true;
            BeginClient();
        }

        /// <summary>
        /// The finally block starts the next accept before this accepted connection is registered,
        /// so a new accept is always pending. After Dispose clears _isRunning and stops the
        /// listener, the pending accept throws, is logged, and the next call returns at the running
        /// check.
        /// </summary>
        private async void BeginServerAccept()
        {
            if (!_isRunning) return;
            TcpClient client = null;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (System.Exception e)
            {
                _logger.LogError(e, "Exception accepting tcp client");
            }
            finally
            {
                BeginServerAccept();
            }

            if (client != null)
            {
                lock (_connectedClients)
                {
                    _connectedClients.Add(client);
                    // The tracker is added under the same lock as the list, so a poll round that
                    // copies the list finds a tracker for each client.
                    _pingTrackers.TryAdd(client, new PingTracker());
                }
                // MessageReader returns at its first await, so the accept loop isn't blocked by
                // reading.
                MessageReader(client);
            }
        }

        /// <summary>
        /// Each round waits POLL_INTERVAL_MS, pings every peer in parallel, and queues the next
        /// round only after all of those ping tasks finish. The loop ends once _isRunning is false.
        /// </summary>
        private void PollClients()
        {
            if (!_isRunning) return;
            Task.Delay(POLL_INTERVAL_MS).ContinueWith(async a =>
            {
                try
                {
                    List<TcpClient> clients = null;
                    if (_isServer)
                    {
                        lock (_connectedClients)
                        {
                            clients = _connectedClients.ToList();
                        }
                    }
                    else
                    {
                        // While the client is reconnecting, _client is null; null entries are
                        // skipped below.
                        clients = new List<TcpClient>() { _client };
                    }

                    List<Task> pingTasks = new List<Task>();
                    foreach (var client in clients)
                    {
                        // Pings run in parallel so one peer's 20-second wait doesn't delay the
                        // others. A timeout or missing tracker disconnects that peer, which in
                        // client mode schedules a reconnect.
                        if (client != null) pingTasks.Add(Task.Run(async () => 
                        {
                            try
                            {
                                await PingClient(client);
                            }
                            catch (Exception e)
                            {
                                _logger.LogError(e, "Exception polling a client, it will be disconnected and removed.");
                                DisconnectClient(client);
                            }
                        }));
                    }

                    await Task.WhenAll(pingTasks);
                }
                catch (System.Exception e)
                {
                    _logger.LogError(e, "Exception polling clients");
                }
                finally
                {
                    Task.Run(PollClients);
                }
            });
        }

        /// <summary>
        /// Reads frames until the instance stops or a read fails. A failed read drops the
        /// connection. An error while handling a message is only logged, so one bad payload doesn't
        /// end the connection.
        /// </summary>
        private async void MessageReader(TcpClient c)
        {
            while (_isRunning)
            {
                Tuple<TcpMsgType, byte[]> data = null;
                try
                {
                    // When the peer closes, ReadAsync returns 0 and ReceiveRawMsgAsync throws,
                    // which lands here and disconnects.
                    data = await ReceiveRawMsgAsync(c);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Exception reading from client");
                    DisconnectClient(c);
                    return;
                }

                try
                {
                    HandleTcpMessage(c, data.Item1, data.Item2);
                }
                catch (System.Exception e)
                {
                    _logger.LogError(e, "Exception handling message from client");
                }
            }
            _logger.LogInformation($"MessageReader has stopped, isServer: {_isServer}");
        }

        /// <summary>
        /// A Ping is answered at once with a Pong. A Pong sets the tracker event that PingClient
        /// waits on. A PipeMessage is decoded as UTF-8 JSON into PipeEventData and passed to
        /// HandleMessage.
        /// </summary>
        private void HandleTcpMessage(TcpClient c, TcpMsgType type, byte[] data)
        {
            switch (type)
            {
                case TcpMsgType.Ping:
                    SendMsgRaw(c, TcpMsgType.Pong, null);
                    break;
                case TcpMsgType.Pong:
                    PingTracker tracker = null;
                    if (_pingTrackers.TryGetValue(c, out tracker)) tracker.PingEvent.Set();
                    break;
                case TcpMsgType.PipeMessage:
                    // Type 20 is above 9, so ReceiveRawMsgAsync read a payload and data is not
                    // null; a zero-length payload gives an empty string.
                    string strMsg = Encoding.UTF8.GetString(data);
                    var pipeEvent = _json.DeserializeObject<PipeEventData>(strMsg);
                    HandleMessage(pipeEvent);
                    break;
                default:
                    _logger.LogWarning($"Unknown message type {type}, isServer: {_isServer}");
                    break;
            }
        }

        /// <summary>
        /// Reflects only the client-mode connection; in server mode _client is never assigned, so
        /// this is false.
        /// </summary>
        public bool IsConnected => _client != null && _client.Connected;

        /// <summary>
        /// WaitAsync(0) takes the lock without waiting. If a ping to this peer is already
        /// outstanding, nothing is sent, but the call still waits on the same event and succeeds
        /// when that pong arrives. Only the sender resets the event and releases the lock. WaitOne
        /// blocks a thread, so it runs inside Task.Run.
        /// </summary>
        private async Task PingClient(TcpClient c)
        {
            PingTracker tracker = null;
            // A peer removed by DisconnectClient after the poll copied its list ends up here.
            if (!_pingTrackers.TryGetValue(c, out tracker)) throw new Exception("Missing ping tracker for client!");
            bool gotLock = await tracker.PingLock.WaitAsync(0);
            try
            {
                if (gotLock) SendMsgRaw(c, TcpMsgType.Ping, null);
                if (!(await Task.Run(() => tracker.PingEvent.WaitOne(PING_TIMEOUT)))) throw new TimeoutException("Client did not respond to ping");
            }
            finally
            {
                if (gotLock)
                {
                    tracker.PingEvent.Reset();
                    tracker.PingLock.Release();
                }
            }
        }



        /// <summary>
        /// Frame layout: one type byte; for types above 9, an Int32 length read little-endian by
        /// BinaryReader, then the payload. For example, PipeMessage with 3 bytes arrives as 20,
        /// 3,0,0,0 and then the 3 bytes. Types 0 to 9 return null data.
        /// </summary>
        private async Task<Tuple<TcpMsgType, byte[]>> ReceiveRawMsgAsync(TcpClient c)
        {
            byte[] bMsgType = new byte[1];

            if (await c.GetStream().ReadAsync(bMsgType, 0, 1) != 1) throw new Exception("Didn't read bytes!");

            byte[] bData = null;
            
            if (bMsgType[0] > 9)
            {
                // leaveOpen is true so that disposing the reader doesn't close the network stream.
                using (var reader = new BinaryReader(c.GetStream(), Encoding.UTF8, true))
                {
                    int remainingBytes = reader.ReadInt32();
                    if (remainingBytes < 0) throw new InvalidDataException("Invalid message length");
                    bData = ReadPayload(reader, remainingBytes);
                }
            }

            return new Tuple<TcpMsgType, byte[]>((TcpMsgType)bMsgType[0], bData);
        }

        /// <summary>
        /// Reads in chunks of up to 81920 bytes until length bytes have been collected. For
        /// example, 200000 bytes arrive as 81920, 81920 and 36160. A length of 0 returns an empty
        /// array. If the stream ends early, the shorter array is returned rather than an error.
        /// </summary>
        private static byte[] ReadPayload(BinaryReader reader, int length)
        {
            using (var ms = new MemoryStream())
            {
                byte[] buffer = new byte[Math.Min(length, 81920)];
                while (ms.Length < length)
                {
                    int read = reader.Read(buffer, 0, (int)Math.Min(buffer.Length, length - ms.Length));
                    if (read == 0) break;
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        private void SendMsgRaw(TcpClient client, TcpMsgType type, byte[] data)
        {
            // Locking on the client keeps pongs from the reader, pings from the poll loop and
            // SendMessage from interleaving frames on one stream; DisconnectClient takes the same
            // lock.
            lock (client)
            {
                try
                {
                    byte[] bData;
                    // The cut-off must match the receiver's "greater than 9" test, or the frame
                    // boundaries would drift.
                    if ((byte)type < 10)
                    {
                        //Probably a ping/pong, only sending 1 byte with message type
                        bData = new byte[1];
                    }
                    else
                    {
                        int payloadLength = data != null ? data.Length : 0;
                        // Five extra bytes hold the type byte and the 4-byte length. For a
                        // 100-byte payload, the buffer is 105 bytes: the length at indices 1 to 4
                        // and the data from index 5.
                        bData = new byte[payloadLength + 5];
                        Array.Copy(BitConverter.GetBytes(payloadLength), 0, bData, 1, 4);
                        if (data != null && data.Length > 0) Array.Copy(data, 0, bData, 5, data.Length);
                    }

                    //Assign the message type before sending
                    bData[0] = (byte)type;

                    var stream = client.GetStream();
                    using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
                    {
                        writer.Write(bData);
                        writer.Flush();
                    }
                    stream.Flush();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Exception sending raw message=");
                    // Rethrown so the caller can disconnect this client.
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes the connection from the list and the tracker map and closes it, ignoring errors
        /// from closing. In client mode it clears _client so BeginClient can open a new connection.
        /// </summary>
        private void DisconnectClient(TcpClient c, bool reconnect = true)
        {
            bool removed = false;
            try
            {
                lock (c)
                {
                    if (_isServer)
                    {
                        lock (_connectedClients)
                        {
                            if (_connectedClients.Contains(c)) _connectedClients.Remove(c);
                        }
                    }
                    if (_pingTrackers.ContainsKey(c)) 
                    {
                        PingTracker tracker;
                        removed = _pingTrackers.TryRemove(c, out tracker);
                    }
                    try { c.GetStream().Close(); } catch { }
                    try { c.Close(); } catch { }
                    try { c.Dispose(); } catch { }

                    //Special case: if we're a client null out the client
                    if (!_isServer) _client = null;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Other unhandled exception in client disconnect!");
                //Special case: if we're a client null out the client
                if (!_isServer) _client = null;
            }

            // A reconnect is scheduled only in client mode, when requested, while running, and
            // when this call removed the tracker, so two disconnects of the same connection
            // schedule at most one reconnect.
            if (!_isServer & reconnect && _isRunning && removed)
            {
                Task.Delay(2000, _clientCancel.Token).ContinueWith((a) =>
                {
                    try
                    {
                        // Wait rethrows if StopClient canceled the delay, so BeginClient is not
                        // called.
                        a.Wait();
                        BeginClient();
                    }
                    catch (TaskCanceledException)
                    { }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Exception trying to restart client after disconnect!");
                    }
                });
            }
        }

        /// <summary>
        /// If _client is still set, it is closed without a reconnect and nothing new is started.
        /// After a successful connect, the ConnectedAsClient handlers run on the thread pool so
        /// they don't delay the reader. A failed connect retries after CLIENT_RETRY_DELAY unless
        /// the client has been stopped.
        /// </summary>
        private async void BeginClient()
        {
            _logger.LogInformation("Trying to BeginClient");
            if (!_isRunning) 
            {
                _logger.LogInformation("No longer running, aborting BeginClient");
                return;
            }
            if (_client != null)
            {
                // already in progress or done... how?
                _logger.LogInformation("BeginClient: client is not null, disconnecting current client");
                DisconnectClient(_client, false);
                return;
            }
            try
            {
                _logger.LogInformation($"BeginClient: trying to connect client");
                var newClient = new TcpClient();
                await newClient.ConnectAsync("127.0.0.1", LISTENER_PORT);
                _logger.LogInformation("BeginClient: client connected: " + GetHashCode());
                // The tracker is added before _client is published, so a poll round that sees the
                // new client also finds its tracker.
                _pingTrackers.TryAdd(newClient, new PingTracker());

                _client = newClient;
                Task.Run(() => 
                { 
                    _connectedAsClient?.Invoke(this, new EventArgs());
                });

                MessageReader(_client);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Client failed to connect, will retry in {CLIENT_RETRY_DELAY}ms");
                Task.Delay(CLIENT_RETRY_DELAY, _clientCancel.Token).ContinueWith((a) => 
                {
                    try
                    {
                        a.Wait();
                        BeginClient();
                    }
                    catch (TaskCanceledException)
                    {}
                });
            }
        }

        /// <summary>
        /// Wraps the action in PipeEventData using the entry ActionDictionary gives for its runtime
        /// type plus the action's own JSON, then serializes that once to UTF-8 for all targets. A
        /// server sends to a snapshot of its clients; a failing client is disconnected, and the
        /// rest still receive the message.
        /// </summary>
        public override void SendMessage(ActionBase dataToSend)
        {
            lock (_mutex)
            {
                try
                {
                    var dataEventPayload = new PipeEventData(ActionDictionary.GetActionForType(dataToSend.GetType()), _json.SerializeObject(dataToSend));
                    var messageJson = _json.SerializeObject(dataEventPayload);
                    var messageBytes = Encoding.UTF8.GetBytes(messageJson);

                    List<TcpClient> targetClients = null;
                    if (_isServer)
                    {
                        lock (_connectedClients)
                        {
                            targetClients = _connectedClients.ToList();
                        }
                    }
                    else
                    {
                        // Nothing is queued: a message sent while the client is disconnected is
                        // dropped.
                        if (_client == null) return;
                        targetClients = new List<TcpClient>() { _client };
                    }

                    foreach (var client in targetClients)
                    {
                        try
                        {
                            SendMsgRaw(client, TcpMsgType.PipeMessage, messageBytes);
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(e, $"Exception sending message to a client, client will be disconnected, isServer: {_isServer}");
                            DisconnectClient(client);
                        }
                    }
                }
                catch (System.Exception e)
                {
                    _logger.LogError(e, $"Exception sending message, is server: {_isServer}");
                }
            }
        }

        #region IDisposable Support
        /// <summary>
        /// Makes repeated Dispose calls do nothing.
        /// </summary>
        private bool disposedValue = false;

        /// <summary>
        /// Values below 10 travel as a single byte; values above 9 carry a length-prefixed payload,
        /// so a new type must be numbered to match its format.
        /// </summary>
        private enum TcpMsgType : byte
        {
            Ping = 1,
            Pong = 2,
            PipeMessage = 20
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Cleared first so the accept, read, poll and reconnect loops stop at their
                    // next check.
                    _isRunning = false;

                    try
                    {
                        if (_isServer)
                        {
                            try { _listener.Stop(); } catch { }

                            // Iterates over a copy, because DisconnectClient removes entries from
                            // _connectedClients.
                            foreach (var c in _connectedClients.ToList()) DisconnectClient(c, false);
                        }
                        else
                        {
                            if (_client != null) DisconnectClient(_client, false);
                        }
                    }
                    catch {}
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// PingLock allows one ping in flight per connection. PingEvent is a manual-reset event set
        /// by a Pong and reset only by the ping that sent the request.
        /// </summary>
        private class PingTracker
        {
            public SemaphoreSlim PingLock { get; set; } = new SemaphoreSlim(1, 1);
            public ManualResetEvent PingEvent { get; set; } = new ManualResetEvent(false);
        }
        #endregion
    }
}
