/*
 * Carries an authentication token to the master server as a pooled reliable message. Init fills it
 * before sending, and Deserialize fills it on receipt. The token is written after the base fields,
 * so both ends must read in the same order. Release returns the instance to the
 * ThreadStaticPacketPool.
 */
using BGNet.Core.Messages;
using LiteNetLib.Utils;

namespace MasterServer
{
    internal class AuthenticateUserMasterServerRequest : BaseReliableResponse, IUserMasterServerMessage, IUnconnectedAuthenticateRequest
    {
        public AuthenticationToken authenticationToken;

        public static PacketPool<AuthenticateUserMasterServerRequest> pool => ThreadStaticPacketPool<AuthenticateUserMasterServerRequest>.pool;

        public AuthenticateUserMasterServerRequest Init(AuthenticationToken authenticationToken)
        {
            this.authenticationToken = authenticationToken;
            return this;
        }

        public override void Serialize(NetDataWriter writer)
        {
            base.Serialize(writer);
            authenticationToken.Serialize(writer);
        }

        public override void Deserialize(NetDataReader reader)
        {
            base.Deserialize(reader);
            authenticationToken = AuthenticationToken.Deserialize(reader);
        }

        public override void Release()
        {
            pool.Release(this);
        }
    }
}
