/*
 * Reports the outcome of user authentication as one result byte after the base response fields.
 * isAuthenticated is true only for Success, and resultCode and resultCodeString give the same
 * value as a number and as the enum name. Instances come from and go back to the
 * ThreadStaticPacketPool.
 */
using BGNet.Core.Messages;
using LiteNetLib.Utils;

namespace MasterServer
{
    internal class AuthenticateUserMasterServerResponse :
        BaseReliableResponse, IUserMasterServerServerToClientMessage, IUnconnectedAuthenticateResponse
    {
        public enum Result
        {
            Success = 0,
            Failed = 1,
            UnknownError = 2
        }

        public Result result;

        public static PacketPool<AuthenticateUserMasterServerResponse> pool => ThreadStaticPacketPool<AuthenticateUserMasterServerResponse>.pool;

        public override byte resultCode => (byte)result;
        public override string resultCodeString => result.ToString();
        public bool isAuthenticated => result == Result.Success;

        public AuthenticateUserMasterServerResponse Init(Result result)
        {
            this.result = result;

            return this;
        }

        public override void Serialize(NetDataWriter writer)
        {
            base.Serialize(writer);
            writer.Put((byte) result);
        }

        public override void Deserialize(NetDataReader reader)
        {
            base.Deserialize(reader);
            // A byte outside 0 to 2 still casts to a Result value with no name, and
            // isAuthenticated treats it as not authenticated.
            result = (Result) reader.GetByte();
        }

        public override void Release()
        {
            pool.Release(this);
        }
    }
}
