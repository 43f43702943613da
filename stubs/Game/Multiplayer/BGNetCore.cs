// Stand-in for the game's BGNet library: clock, sender and certificate interfaces, key
// agreement, secure random, logging, and a minimal client message handler for the master
// server. The real transport (reliable retransmits, multipart reassembly, the certificate-checked
// handshake) belongs to the game's server client and is not rebuilt: authenticated requests fail
// with NotSupportedException. Plain code written from the callers in src/MasterServer.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using BGNet.Core.Messages;
using LiteNetLib.Utils;

namespace BGNet.Core
{
    public interface ITimeProvider { long GetTimeMs(); }

    /// <summary>Sends one datagram, e.g. through LiteNetLib's NetManager.SendUnconnectedMessage.</summary>
    public interface IUnconnectedMessageSender
    {
        void SendUnconnectedMessage(byte[] data, int length, IPEndPoint remoteEndPoint);
    }

    /// <summary>Checks the master server's certificate during the handshake.</summary>
    public interface ICertificateValidator { }

    /// <summary>A host name and, once known, its IP address.</summary>
    public sealed class ResolvedEndPoint
    {
        public ResolvedEndPoint(DnsEndPoint dnsEndPoint)
        {
            this.dnsEndPoint = dnsEndPoint;
            if (IPAddress.TryParse(dnsEndPoint.Host, out IPAddress address))
                endPoint = new IPEndPoint(address, dnsEndPoint.Port);
        }

        public DnsEndPoint dnsEndPoint { get; }

        /// <summary>Null until the host name has been resolved.</summary>
        public IPEndPoint endPoint { get; private set; }

        public async Task ResolveAsync()
        {
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(dnsEndPoint.Host).ConfigureAwait(false);
            endPoint ??= addresses.Length > 0 ? new IPEndPoint(addresses[0], dnsEndPoint.Port) : null;
        }
    }

    /// <summary>
    /// Client side of the unconnected (UDP) master-server protocol. A datagram is the protocol
    /// version (varuint), the message type (varuint) that selects a registered serializer, and
    /// that serializer's type id and body.
    /// </summary>
    public abstract class BaseClientUnconnectedMessageHandler
    {
        private readonly IUnconnectedMessageSender _sender;
        private readonly Dictionary<uint, (INetworkPacketSerializer<MessageOrigin> serializer, Func<BaseMultipartMessage> obtainMultipart, Func<BaseAcknowledgeMessage> obtainAcknowledge)> _serializers =
            new Dictionary<uint, (INetworkPacketSerializer<MessageOrigin>, Func<BaseMultipartMessage>, Func<BaseAcknowledgeMessage>)>();
        private readonly NetDataWriter _writer = new NetDataWriter();
        private Task _resolving;

        protected BaseClientUnconnectedMessageHandler(IUnconnectedMessageSender sender, DnsEndPoint endPoint, ITimeProvider timeProvider, ICertificateValidator certificateValidator)
        {
            _sender = sender;
            this.endPoint = new ResolvedEndPoint(endPoint);
            this.timeProvider = timeProvider;
            this.certificateValidator = certificateValidator;
        }

        protected ITimeProvider timeProvider { get; }
        protected ICertificateValidator certificateValidator { get; }
        protected ResolvedEndPoint endPoint { get; }

        /// <summary>Set from the master server's authentication response.</summary>
        public bool isAuthenticated { get; private set; }

        /// <summary>Starts resolving the master server's address; nothing else is queued here.</summary>
        public virtual void PollUpdate()
        {
            if (endPoint.endPoint == null && (_resolving == null || _resolving.IsCompleted))
                _resolving = endPoint.ResolveAsync();
        }

        protected virtual uint GetMessageType(IUnconnectedMessage message) =>
            throw new ArgumentException($"No message type for {message.GetType().Name}");

        protected virtual bool ShouldHandleMessage(IUnconnectedMessage packet, MessageOrigin origin) =>
            packet is IUnconnectedAuthenticateResponse || packet is BaseAcknowledgeMessage || packet is BaseMultipartMessage;

        protected abstract Task<IUnconnectedAuthenticateRequest> GetAuthenticationRequest();

        /// <summary>Stand-in: no per-version choice of packet class; the factory is used as given.</summary>
        protected Func<T> ObtainVersioned<T>(Func<T> obtain) where T : IPoolablePacket => obtain;

        /// <summary>The two factories would build multipart slices and acknowledgements; stored only.</summary>
        protected void RegisterSerializer<TType>(uint messageType, NetworkPacketSerializer<TType, MessageOrigin> serializer,
            Func<BaseMultipartMessage> obtainMultipart, Func<BaseAcknowledgeMessage> obtainAcknowledge) where TType : struct, Enum
        {
            _serializers[messageType] = (serializer, obtainMultipart, obtainAcknowledge);
        }

        /// <summary>Entry point for a datagram from the master server.</summary>
        public void ReceiveMessage(NetDataReader reader, MessageOrigin origin)
        {
            reader.GetVarUInt(); // protocol version
            if (_serializers.TryGetValue(reader.GetVarUInt(), out var registered))
                registered.serializer.ProcessMessage(reader, origin);
        }

        /// <summary>Sends the message once (dropped while the address is unknown) and returns it to its pool.</summary>
        protected void SendUnreliableMessage(uint protocolVersion, IPEndPoint remoteEndPoint, IUnconnectedUnreliableMessage message)
        {
            try
            {
                if (remoteEndPoint == null)
                    return;
                uint messageType = GetMessageType(message);
                _writer.Reset();
                _writer.PutVarUInt(protocolVersion);
                _writer.PutVarUInt(messageType);
                _serializers[messageType].serializer.SerializePacket(_writer, message);
                _sender.SendUnconnectedMessage(_writer.Data, _writer.Length, remoteEndPoint);
            }
            finally
            {
                message.Release();
            }
        }

        /// <summary>Not rebuilt: needs the game's reliable, authenticated transport.</summary>
        protected Task<T> SendAuthenticatedRequestAsync<T>(BaseReliableRequest request, CancellationToken cancellationToken) where T : BaseReliableResponse
        {
            request.Release();
            return Task.FromException<T>(new NotSupportedException("Authenticated master-server requests need the game's BGNet transport"));
        }

        protected void DefaultResponseHandler(BaseReliableResponse response, MessageOrigin origin)
        {
            if (ShouldHandleMessage(response, origin) && response is IUnconnectedAuthenticateResponse authenticateResponse)
                isAuthenticated = authenticateResponse.isAuthenticated;
            response.Release();
        }

        /// <summary>This client serves no requests.</summary>
        protected void DefaultRequestHandler(IUnconnectedMessage request, MessageOrigin origin) => request.Release();

        /// <summary>No reliable sends are pending in this stand-in.</summary>
        protected void DefaultAcknowledgeHandler(BaseAcknowledgeMessage acknowledge, MessageOrigin origin) => acknowledge.Release();

        /// <summary>Multipart reassembly is not rebuilt.</summary>
        protected void DefaultMultipartMessageHandler(BaseMultipartMessage message, MessageOrigin origin) => message.Release();
    }

    /// <summary>Key agreement for the secret shared with a game server.</summary>
    public static class DiffieHellmanUtility
    {
        public enum KeyType { ElipticalCurve }

        public static Task<IDiffieHellmanKeyPair> GenerateKeysAsync(KeyType keyType)
        {
            if (keyType != KeyType.ElipticalCurve)
                throw new NotSupportedException(keyType.ToString());
            return Task.Run<IDiffieHellmanKeyPair>(() => new EllipticCurveKeyPair());
        }

        /// <summary>P-384 ECDH; public keys are DER SubjectPublicKeyInfo.</summary>
        private sealed class EllipticCurveKeyPair : IDiffieHellmanKeyPair
        {
            private readonly ECDiffieHellman _key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP384);

            public EllipticCurveKeyPair()
            {
                publicKey = _key.ExportSubjectPublicKeyInfo();
            }

            public byte[] publicKey { get; }

            public Task<byte[]> GetPreMasterSecretAsync(byte[] remotePublicKey) => Task.Run(() =>
            {
                using var remote = ECDiffieHellman.Create();
                remote.ImportSubjectPublicKeyInfo(remotePublicKey, out _);
                return _key.DeriveRawSecretAgreement(remote.PublicKey);
            });
        }
    }

    public interface IDiffieHellmanKeyPair
    {
        byte[] publicKey { get; }
        Task<byte[]> GetPreMasterSecretAsync(byte[] remotePublicKey);
    }

    public static class SecureRandomProvider
    {
        public static byte[] GetBytes(int length) => RandomNumberGenerator.GetBytes(length);
    }

    public static class BGNetTaskExtensions
    {
        /// <summary>Stops waiting when the token fires; throws TaskCanceledException then.</summary>
        public static Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken) =>
            task.WaitAsync(cancellationToken); // a cancelled wait is awaited as TaskCanceledException
    }
}

namespace BGNet.Logging
{
    public static class Debug
    {
        public static void Log(string message) => Console.WriteLine(message);

        public static void LogError(string message) => Console.Error.WriteLine(message);

        public static void LogException(Exception exception, string message) => Console.Error.WriteLine($"{message}: {exception}");
    }
}
