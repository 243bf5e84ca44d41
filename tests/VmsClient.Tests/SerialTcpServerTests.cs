/*
 * Tests Server over real loopback sockets. One client is bridged both ways, through the onReceived
 * callback and through Send. A second client that connects at the same time is closed without a
 * connected event. A new client is served once the first leaves. Starting on a port in use throws.
 * FreePort, ReadAsync and Wait are also used by the MQTT client tests.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using VmsClient.Application.SerialTcpServer;
using Xunit;

namespace VmsClient.Tests
{
    public class SerialTcpServerTests
    {
        internal static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Binding port 0 lets the operating system pick an unused port. The port is read back and
        /// released so the test can bind it.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static async Task<byte[]> ReadAsync(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            // Each read is bounded by Wait, so a missing reply fails the test instead of hanging
            // it. ReadExactlyAsync keeps reading until all count bytes arrive, because TCP may
            // split them.
            using var timeout = new CancellationTokenSource(Wait);
            await stream.ReadExactlyAsync(buffer, timeout.Token);
            return buffer;
        }

        [Fact]
        public async Task BridgesOneClientAndRejectsASecond()
        {
            var port = FreePort();
            var events = Channel.CreateUnbounded<string>();
            var received = Channel.CreateUnbounded<byte[]>();
            var server = new Server();
            server.Start(port,
                onConnected: () => events.Writer.TryWrite("connected"),
                onDisconnected: () => events.Writer.TryWrite("disconnected"),
                onReceived: data => received.Writer.TryWrite(data));
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port);
                Assert.Equal("connected", await events.Reader.ReadAsync().AsTask().WaitAsync(Wait));

                await client.GetStream().WriteAsync(new byte[] { 1, 2, 3 });
                Assert.Equal(new byte[] { 1, 2, 3 }, await received.Reader.ReadAsync().AsTask().WaitAsync(Wait));

                server.Send([4, 5]);
                Assert.Equal(new byte[] { 4, 5 }, await ReadAsync(client.GetStream(), 2));

                using (var second = new TcpClient())
                {
                    await second.ConnectAsync(IPAddress.Loopback, port);
                    using var timeout = new CancellationTokenSource(Wait);
                    // A read of zero bytes means the server closed the second connection, which is
                    // how a rejected client is seen from outside.
                    Assert.Equal(0, await second.GetStream().ReadAsync(new byte[1], timeout.Token));
                }
                // The rejected client must not have queued a connected or disconnected event.
                Assert.False(events.Reader.TryRead(out _));

                client.Close();
                // The disconnected event comes only after the client closes its side, which the
                // session notices as a zero-byte receive.
                Assert.Equal("disconnected", await events.Reader.ReadAsync().AsTask().WaitAsync(Wait));

                // Once the first session is gone, the next client is served again.
                using var next = new TcpClient();
                await next.ConnectAsync(IPAddress.Loopback, port);
                Assert.Equal("connected", await events.Reader.ReadAsync().AsTask().WaitAsync(Wait));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void StartOnAPortInUseThrows()
        {
            var occupied = new System.Net.Sockets.TcpListener(IPAddress.Any, 0);
            occupied.Start();
            try
            {
                var port = ((IPEndPoint)occupied.LocalEndpoint).Port;
                Assert.ThrowsAny<SocketException>(() => new Server().Start(port, () => { }, () => { }, _ => { }));
            }
            finally
            {
                occupied.Stop();
            }
        }
    }
}
