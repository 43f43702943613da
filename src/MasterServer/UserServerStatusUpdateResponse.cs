/*
 * Answers a user server status update with a result byte and, only on Success, an endpoint and a
 * code. InitForFailure rejects Success with an ArgumentException, so a Success response comes only
 * from InitForSuccess, which sets both values. Deserialize reads the endpoint and code only when
 * the result byte is Success.
 */
using System;
using LiteNetLib.Utils;
using System.Net;

namespace MasterServer
{
    internal class UserServerStatusUpdateResponse : BaseMasterServerReliableResponse, IUserServerToClientMessage
    {
        /// <summary>
        /// Stored as a byte, which is exactly what Serialize writes: Success is 0, SecretNotUnique
        /// is 1 and UnknownError is 2.
        /// </summary>
        public enum Result : byte
        {
            Success,
            SecretNotUnique,
            UnknownError
        }

        public static PacketPool<UserServerStatusUpdateResponse> pool => ThreadStaticPacketPool<UserServerStatusUpdateResponse>.pool;

        public Result result;
        public IPEndPoint? remoteEndPoint;
        public string? code;

        public override byte resultCode => (byte)result;
        public override string resultCodeString => result.ToString();

        public UserServerStatusUpdateResponse InitForFailure(Result result)
        {
            if (result == Result.Success) throw new ArgumentException($"{nameof(InitForFailure)} called with result success");

            this.result = result;
            return this;
        }

        public UserServerStatusUpdateResponse InitForSuccess(IPEndPoint remoteEndPoint, string code)
        {
            result = Result.Success;
            this.remoteEndPoint = remoteEndPoint;
            this.code = code;
            return this;
        }

        public override void Serialize(NetDataWriter writer)
        {
            base.Serialize(writer);
            writer.Put((byte)result);

            // The endpoint and code follow only on Success. Other results carry just the result byte
            // after the header.
            if (result == Result.Success)
            {
                // The null-forgiving operators rely on InitForSuccess or Deserialize having set
                // both fields whenever the result is Success.
                writer.Put(remoteEndPoint!);
                writer.Put(code!);
            }
        }

        public override void Deserialize(NetDataReader reader)
        {
            base.Deserialize(reader);
            result = (Result)reader.GetByte();

            if (result == Result.Success)
            {
                remoteEndPoint = reader.GetNetEndPoint();
                code = reader.GetString();
            }
        }

        public override void Release() => pool.Release(this!);
    }
}
