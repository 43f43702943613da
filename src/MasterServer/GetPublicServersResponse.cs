/*
 * Returns either a page of public server descriptions or an error. On Success it writes a
 * variable-length count followed by each server entry; for any other result only the result byte
 * is sent. The server list is readonly and reused across pooled uses. InitForSuccess, Deserialize
 * and Release each clear it before filling it, or instead of filling it.
 */
using System;
using System.Collections.Generic;
using BGNet.Core.Messages;
using LiteNetLib.Utils;

namespace MasterServer
{
    internal class GetPublicServersResponse : BaseReliableResponse, IUserMasterServerServerToClientMessage
    {
        public enum Result : byte
        {
            Success = 0,
            UnknownError = 1
        }

        public Result result;

        public readonly List<PublicServerInfo> publicServers = new List<PublicServerInfo>();

        public static IPacketPool<GetPublicServersResponse> pool => ThreadStaticPacketPool<GetPublicServersResponse>.pool;
        protected virtual uint version => 4;
        public override byte resultCode => (byte) result;
        public override string resultCodeString => result.ToString();

        public GetPublicServersResponse InitForFailure(Result result)
        {
            if (result == Result.Success)
            {
                throw new ArgumentException("InitForFailure called with result Succes");
            }

            this.result = result;

            return this;
        }

        public GetPublicServersResponse InitForSuccess(IEnumerable<PublicServerInfo> publicServers)
        {
            result = Result.Success;

            if (publicServers == null)
            {
                throw new ArgumentException("InitForSuccess called with null publicServers list");
            }

            this.publicServers.Clear();
            // The entries' references are copied into the owned list, so later changes to the
            // caller's sequence do not change what is sent.
            this.publicServers.AddRange(publicServers);
            return this;
        }

        public override void Serialize(NetDataWriter writer)
        {

            base.Serialize(writer);

            writer.Put((byte) result);

            if (result == Result.Success)
            {
                writer.PutVarUInt((uint) publicServers.Count);

                for (int i = 0; i < publicServers.Count; i++)
                {
                    publicServers[i].Serialize(writer);
                }
            }
        }

        public override void Deserialize(NetDataReader reader)
        {
            base.Deserialize(reader);

            result = (Result) reader.GetByte();
            // The list is cleared before the result check, so a failed response always
            // deserializes with an empty list rather than entries left from an earlier use.
            publicServers.Clear();

            if (result == Result.Success)
            {
                // The count is read as unsigned and cast to int. For example, a count of 3 reads
                // exactly three PublicServerInfo entries, in order.
                var numberOfServers = (int) reader.GetVarUInt();
                for (int i = 0; i < numberOfServers; i++)
                {
                    publicServers.Add(PublicServerInfo.Deserialize(reader));
                }
            }
        }

        public override void Release()
        {
            publicServers.Clear();
            pool.Release(this);
        }
    }
}
