/*
 * Checks that TcpMeta carries actions over loopback TCP in both directions, with one instance
 * created as server and one as client on a fixed port. CreateServer retries while an earlier run
 * still holds that port. The test waits for the client's connect event and sends a login action
 * from client to server. Then it sends a start-workout action from server to client. Each step is
 * awaited through a TaskCompletionSource with a 30 s limit.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BELRORIA.Fit.AppInterface;
using BELRORIA.Fit.Core.ActionTypes;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace BELRORIA.Tests
{
    [Collection("Port 11010")]
    public class TcpMetaTests
    {
        /// <summary>
        /// One limit both for waiting on the port and for each awaited step.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

        private static TcpMeta Create(bool isServer) =>
            new TcpMeta(NullLogger<TcpMeta>.Instance, new NewtonsoftSerializer(), new PipeActionDictionary(), isServer);

        /// <summary>The port is fixed, so wait out another run still holding it.</summary>
        private static async Task<TcpMeta> CreateServer()
        {
            // Retries every 500 ms. A SocketException is swallowed only before the deadline; after
            // that it leaves the method.
            for (var deadline = DateTime.UtcNow + Wait; ; await Task.Delay(500))
            {
                try { return Create(true); }
                catch (SocketException) when (DateTime.UtcNow < deadline) { }
            }
        }

        [Fact]
        public async Task Actions_cross_loopback_between_server_and_client_both_ways()
        {
            using var server = await CreateServer();
            using var client = Create(false);
            // Asynchronous continuations keep the awaiting test code from running inline inside
            // the TcpMeta callback that sets the result. TrySetResult ignores any later messages.
            var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var atServer = new TaskCompletionSource<LoginWithCustomToken>(TaskCreationOptions.RunContinuationsAsynchronously);
            var atClient = new TaskCompletionSource<ActionBase>(TaskCreationOptions.RunContinuationsAsynchronously);
            server.RegisterTypeReceiver<LoginWithCustomToken>((_, m) => atServer.TrySetResult(m));
            client.Subscribe((_, m) => atClient.TrySetResult(m));
            client.ConnectedAsClient += (_, __) => connected.TrySetResult(true);

            // The client sends only after it reports being connected.
            await connected.Task.WaitAsync(Wait);
            client.SendMessage(new LoginWithCustomToken("test", "token123"));
            var login = await atServer.Task.WaitAsync(Wait);
            Assert.Equal(("test", "token123"), (login.Source, login.CustomToken));

            // The server knows the client once its first message has arrived.
            server.SendMessage(new StartWorkout("server", new StartWorkoutInfo { Identifier = "surface-1", AppInfo = new TrackedAppInfo { GameID = "beatsaber", ApplicationName = "Beat Saber" } }));
            // IsType both checks that the received action is a StartWorkout and casts it for the
            // field checks.
            var start = Assert.IsType<StartWorkout>(await atClient.Task.WaitAsync(Wait));
            Assert.Equal(("server", "surface-1", "beatsaber", "Beat Saber"),
                (start.Source, start.StartWorkoutInfo.Identifier, start.StartWorkoutInfo.AppInfo.GameID, start.StartWorkoutInfo.AppInfo.ApplicationName));
        }
    }
}
