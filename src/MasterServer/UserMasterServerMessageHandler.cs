/*
 * Client side of the master server user protocol. The constructor registers every user message
 * type with one serializer under message type 1, and GetMessageType maps each user master server
 * message to that id. PollUpdate sends a keepalive at most once per interval after authentication,
 * then runs the base polling. ConnectToServer creates a client key pair and random, then sends an
 * authenticated connect request carrying the cached user id and name. On success it derives the
 * pre-master secret from the server's public key and calls the success callback; failed results
 * and exceptions become ConnectionFailedReason values.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using BGNet.Core;
using BGNet.Core.Messages;
using BGNet.Logging;
using Org.BouncyCastle.Security.Certificates;

namespace MasterServer
{
    internal class UserMasterServerMessageHandler : BaseClientUnconnectedMessageHandler
    {
        /// <summary>
        /// Receives the success fields of ConnectToServerResponse plus the derived pre-master
        /// secret, the client's own random (myRandom) and the server's random (remoteRandom).
        /// </summary>
        public delegate void ConnectToServerDelegate(string userId, string userName, IPEndPoint remoteEndPoint, string secret,
            string code, BeatmapLevelSelectionMask selectionMask, GameplayServerConfiguration configuration,
            byte[] preMasterSecret, byte[] myRandom, byte[] remoteRandom, bool isConnectionOwner, bool isDedicatedServer, string managerId);

        /// <summary>
        /// 60000 ms is one minute between keepalive sends.
        /// </summary>
        private const long kKeepaliveRequestIntervalMs = 60000;
        /// <summary>
        /// Starts at 0, so the first poll after authentication sends a keepalive at once whenever
        /// the time provider returns more than 60000.
        /// </summary>
        private long _lastKeepaliveTime;
        private string _userId;
        private string _userName;
        private readonly Task<IAuthenticationTokenProvider> _authenticationTokenProviderTask;

        public string userId => _userId;
        public string userName => _userName;
        public Task<IAuthenticationTokenProvider> authenticationTokenProviderTask => _authenticationTokenProviderTask;

        public UserMasterServerMessageHandler(IUnconnectedMessageSender sender, DnsEndPoint endPoint,
            Task<IAuthenticationTokenProvider> authenticationTokenProviderTask, ITimeProvider timeProvider,
            ICertificateValidator certificateValidator) : base(sender, endPoint, timeProvider, certificateValidator)
        {
            _authenticationTokenProviderTask = authenticationTokenProviderTask;

            RegisterUserMessageHandlers();
        }

        public override void PollUpdate()
        {
            UpdateKeepalive();

            base.PollUpdate();
        }

        protected override uint GetMessageType(IUnconnectedMessage message)
        {
            // Every message that implements IUserMasterServerMessage maps to 1, whether request,
            // response, acknowledge, multipart or keepalive. This is the same id passed to
            // RegisterSerializer below.
            if (message is IUserMasterServerMessage)
            {
                return 1;
            }

            return base.GetMessageType(message);
        }

        protected override bool ShouldHandleMessage(IUnconnectedMessage packet, MessageOrigin origin)
        {
            // Server-to-client user messages are accepted even when the base check would reject
            // them.
            return base.ShouldHandleMessage(packet, origin) || packet is IUserMasterServerServerToClientMessage;
        }

        protected void RegisterUserMessageHandlers()
        {
            // Each registration ties a message type id to a handler and to a pool factory wrapped
            // by ObtainVersioned. Requests go to DefaultRequestHandler, responses go to
            // DefaultResponseHandler.
            var userApiSerializer = new NetworkPacketSerializer<UserMasterServerMessageType, MessageOrigin>();

            userApiSerializer.RegisterCallback<AuthenticateUserMasterServerRequest>(
                UserMasterServerMessageType.AuthenticateUserRequest, DefaultResponseHandler,
                ObtainVersioned(AuthenticateUserMasterServerRequest.pool.Obtain));

            userApiSerializer.RegisterCallback<AuthenticateUserMasterServerResponse>(
                UserMasterServerMessageType.AuthenticateUserResponse, DefaultResponseHandler,
                ObtainVersioned(AuthenticateUserMasterServerResponse.pool.Obtain));

            userApiSerializer.RegisterCallback<ConnectToServerResponse>(UserMasterServerMessageType.ConnectToServerResponse, 
                DefaultResponseHandler, ObtainVersioned(ConnectToServerResponse.pool.Obtain));

            userApiSerializer.RegisterCallback<ConnectToServerRequest>(UserMasterServerMessageType.ConnectToServerRequest,
                DefaultRequestHandler, ObtainVersioned(ConnectToServerRequest.pool.Obtain));
            
            userApiSerializer.RegisterCallback<GetPublicServersRequest>(UserMasterServerMessageType.GetPublicServersRequest,
                DefaultRequestHandler, ObtainVersioned(GetPublicServersRequest.pool.Obtain));
            
            userApiSerializer.RegisterCallback<GetPublicServersResponse>(
                UserMasterServerMessageType.GetPublicServersResponse, DefaultResponseHandler,
                ObtainVersioned(GetPublicServersResponse.pool.Obtain));

            userApiSerializer.RegisterCallback<UserMasterServerMessageReceivedAcknowledge>(
                UserMasterServerMessageType.MessageReceivedAcknowledge, DefaultAcknowledgeHandler,
                ObtainVersioned(UserMasterServerMessageReceivedAcknowledge.pool.Obtain));

            userApiSerializer.RegisterCallback<UserMasterServerMultipartMessage>(
                UserMasterServerMessageType.MultipartMessage, DefaultMultipartMessageHandler,
                ObtainVersioned(UserMasterServerMultipartMessage.pool.Obtain));

            userApiSerializer.RegisterCallback<SessionKeepaliveMessage>(
                UserMasterServerMessageType.SessionKeepaliveMessage, DefaultRequestHandler,
                ObtainVersioned(SessionKeepaliveMessage.pool.Obtain));

            // Registers the serializer under type 1, matching GetMessageType. The multipart and
            // acknowledge factories passed here use the same pools registered above.
            RegisterSerializer(1, userApiSerializer, UserMasterServerMultipartMessage.pool.Obtain,
                UserMasterServerMessageReceivedAcknowledge.pool.Obtain);
        }

        protected override async Task<IUnconnectedAuthenticateRequest> GetAuthenticationRequest()
        {
            // Waits first for the provider task and then for the token, so a provider still being
            // created delays authentication instead of failing it.
            var token = await (await _authenticationTokenProviderTask).GetAuthenticationToken();
            return AuthenticateUserMasterServerRequest.pool.Obtain().Init(token);
        }

        private async Task<(string, string)> GetUserIdAndNameAsync()
        {
            // The provider is awaited only while either value is still null; after that the cached
            // pair is returned without awaiting. If the provider gives null for either value, the
            // next call awaits it again.
            if(_userId == null || _userName == null)
            {
                var authenticationTokenProvider = await _authenticationTokenProviderTask;
                _userId = authenticationTokenProvider.hashedUserId;
                _userName = authenticationTokenProvider.userName;
            }
            return (_userId, _userName);
        }

        private void UpdateKeepalive()
        {
            // No keepalive is sent until the base reports an authenticated session.
            if (!isAuthenticated)
            {
                return;
            }

            // Example: a last send at 10000 ms and a current time of 70001 ms give 60001 > 60000,
            // so a keepalive goes out. At exactly 70000 ms it waits for a later poll.
            if (timeProvider.GetTimeMs() - _lastKeepaliveTime > kKeepaliveRequestIntervalMs)
            {
                SendUnreliableMessage(8, endPoint.endPoint, SessionKeepaliveMessage.pool.Obtain());
                _lastKeepaliveTime = timeProvider.GetTimeMs();
            }
        }

        public void ConnectToServer(BeatmapLevelSelectionMask selectionMask,
            GameplayServerConfiguration configuration, string secret, string code,
            ConnectToServerDelegate onSuccess, Action<ConnectionFailedReason> onConnectionFailed, CancellationToken cancellationToken = default)
        {
            // A request is taken from the pool and filled here. User id, name and key material are
            // added later, inside SendConnectToServerRequest.
            SendConnectToServerRequest(
                ConnectToServerRequest.pool.Obtain().Init(selectionMask, configuration, secret, code), onSuccess,
                onConnectionFailed, cancellationToken);
        }

        private void SendConnectToServerRequest(BaseConnectToServerRequest request,
            ConnectToServerDelegate onSuccess, Action<ConnectionFailedReason> onConnectionFailed, CancellationToken cancellationToken)
        {
            // The work runs inside WithFailureHandler, so ConnectToServer returns before the
            // request completes. Exceptions reach the caller only through onConnectionFailed.
            WithFailureHandler(onConnectionFailed, async () =>
            {
                // A fresh elliptic-curve key pair is generated for each request, and the
                // cancellation token is applied to this wait.
                var clientKeys =
                    await DiffieHellmanUtility.GenerateKeysAsync(DiffieHellmanUtility.KeyType.ElipticalCurve)
                        .WithCancellation(cancellationToken);
                byte[] random = SecureRandomProvider.GetBytes(32);
                // The cached user id and name and the new random and public key are attached
                // before sending. The call then awaits the matching ConnectToServerResponse.
                var response = await SendAuthenticatedRequestAsync<ConnectToServerResponse>(request.WithUserIdAndName(await GetUserIdAndNameAsync()).WithEncryptionParams(random, clientKeys.publicKey), cancellationToken);
                if (response.result != ConnectToServerResponse.Result.Success)
                {
                    // The result is copied before Release because the pooled response may be
                    // reused afterwards.
                    var result = response.result;
                    response.Release();
                    Debug.Log($"Failed to Connect to server: {result}");
                    // InvalidSecret and InvalidCode both become ServerDoesNotExist. Results
                    // without a case, such as ConfigMismatch, NoAvailableDedicatedServers and
                    // UnknownError, stay Unknown.
                    var reason = ConnectionFailedReason.Unknown;
                    switch (result)
                    {
                        case ConnectToServerResponse.Result.InvalidSecret:
                        case ConnectToServerResponse.Result.InvalidCode:
                            reason = ConnectionFailedReason.ServerDoesNotExist;
                            break;
                        case ConnectToServerResponse.Result.InvalidPassword:
                            reason = ConnectionFailedReason.InvalidPassword;
                            break;
                        case ConnectToServerResponse.Result.VersionMismatch:
                            reason = ConnectionFailedReason.VersionMismatch;
                            break;
                        case ConnectToServerResponse.Result.ServerAtCapacity:
                            reason = ConnectionFailedReason.ServerAtCapacity;
                            break;
                    }

                    onConnectionFailed?.Invoke(reason);
                    return;
                }

                // The pre-master secret comes from the client's key pair and the server's public
                // key. The response is released only after onSuccess has read its fields.
                var preMaster = await clientKeys.GetPreMasterSecretAsync(response.publicKey).WithCancellation(cancellationToken);
                onSuccess?.Invoke(response.userId, response.userName, response.remoteEndPoint, response.secret, response.code, response.selectionMask, response.configuration, preMaster, random, response.random, response.isConnectionOwner, response.isDedicatedServer, response.managerId);
                response.Release();
            });
        }

        /// <summary>
        /// async void lets callers start the work without awaiting it. Exceptions from performTask
        /// are caught here and turned into a single onFailure call.
        /// </summary>
        private async void WithFailureHandler(Action<ConnectionFailedReason> onFailure, Func<Task> performTask)
        {
            try
            {
                await performTask();
            }
            catch (TimeoutException)
            {
                onFailure?.Invoke(ConnectionFailedReason.MultiplayerApiUnreachable);
            }
            catch (TaskCanceledException)
            {
                onFailure?.Invoke(ConnectionFailedReason.ConnectionCanceled);
            }
            catch (AuthenticationException)
            {
                onFailure?.Invoke(ConnectionFailedReason.AuthenticationFailed);
            }
            catch (CertificateException)
            {
                onFailure?.Invoke(ConnectionFailedReason.CertificateValidationFailed);
            }
            catch (SocketException)
            {
                onFailure?.Invoke(ConnectionFailedReason.NetworkNotConnected);
            }
            catch (Exception ex)
            {
                // Only unexpected exceptions are logged; the mapped types above go straight to the
                // callback.
                Debug.LogException(ex, "[UserMessageHandler] Unexpected exception");
                onFailure?.Invoke(ConnectionFailedReason.Unknown);
            }
        }

        /// <summary>
        /// Calls to this method are compiled away unless DEBUG_HANDSHAKE_VERBOSE is defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG_HANDSHAKE_VERBOSE")]
        private void HandshakeLog(string message)
        {
            global::BGNet.Logging.Debug.Log($"[Handshake] {message}");
        }
    }
}
