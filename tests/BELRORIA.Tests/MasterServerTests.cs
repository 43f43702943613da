/*
 * Round-trips a DedicatedServerNoLongerOccupiedRequest through LiteNetLib's NetDataWriter and
 * NetDataReader, expecting the server id, creation time and id to come back unchanged.
 */
using LiteNetLib.Utils;
using MasterServer;
using Xunit;

namespace BELRORIA.Tests
{
    /// <summary>The dedicated-server messages' wire form, written and read back.</summary>
    public class MasterServerTests
    {
        [Fact]
        public void A_no_longer_occupied_request_names_the_server_by_id_and_creation_time()
        {
            var writer = new NetDataWriter();
            new DedicatedServerNoLongerOccupiedRequest().Init("ds1", 1234L, "room1").Serialize(writer);
            var read = new DedicatedServerNoLongerOccupiedRequest();
            // The reader wraps the writer's buffer, so it reads exactly the bytes Serialize wrote.
            read.Deserialize(new NetDataReader(writer));
            Assert.Equal(("ds1", 1234L, "room1"), (read.dedicatedServerId, read.dedicatedServerCreationTime, read.id));
        }
    }
}
