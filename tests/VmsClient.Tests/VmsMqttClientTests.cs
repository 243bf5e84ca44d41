/*
 * Runs VmsMqttClient end to end through a real MQTT broker, with a second MQTTnet client acting as
 * the VMS server. That client subscribes to every topic under the client id, queues what the
 * client publishes, and publishes acks, data and errors back. StatusRecorder takes the place of
 * the UI and lets a test wait until the TCP or VMS status reaches an expected pair.
 */
using System;
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading.Channels;
using System.Threading.Tasks;
using Coherent.Vms;
using Coherent.Vms.Payloads;
using MQTTnet;
using MQTTnet.Protocol;
using VmsClient.Application;
using VmsClient.Application.Enums;
using Xunit;

namespace VmsClient.Tests
{
    /// <summary>
    /// Runs VmsMqttClient against the broker that stubs/broker.sh starts on localhost:8883, with
    /// the test playing the VMS server.
    /// </summary>
    public class VmsMqttClientTests : IAsyncLifetime
    {
        /// <summary>
        /// xUnit creates an instance per test, so each test gets its own GUID. This keeps topics
        /// apart on the shared broker and meets the rule that the id is a GUID.
        /// </summary>
        private readonly string clientId = Guid.NewGuid().ToString();
        private readonly int port = SerialTcpServerTests.FreePort();
        private readonly StatusRecorder status = new();
        private readonly Channel<MqttApplicationMessage> fromClient = Channel.CreateUnbounded<MqttApplicationMessage>();
        private readonly IMqttClient vmsServer = new MqttClientFactory().CreateMqttClient();
        private VmsMqttClient client;

        public async Task InitializeAsync()
        {
            // Messages go into an unbounded channel, so ReceiveAsync can take them in arrival
            // order at the test's own pace.
            vmsServer.ApplicationMessageReceivedAsync += e => fromClient.Writer.WriteAsync(e.ApplicationMessage).AsTask();
            await vmsServer.ConnectAsync(new MqttClientOptionsBuilder()
                .WithTcpServer("localhost", 8883)
                .WithProtocolVersion(MQTTnet.Formatter.MqttProtocolVersion.V500)
                .WithTlsOptions(o => o.WithSslProtocols(SslProtocols.Tls12))
                .Build());
            // The wildcard covers every topic under this client id. QoS 2 delivers each message
            // exactly once.
            await vmsServer.SubscribeAsync($"VMS/v1/client/{clientId}/#", MqttQualityOfServiceLevel.ExactlyOnce);
        }

        public async Task DisposeAsync()
        {
            await vmsServer.DisconnectAsync();
            vmsServer.Dispose();
        }

        private async Task<MqttApplicationMessage> ReceiveAsync(string topic)
        {
            // Messages are checked strictly in order, so any other publish arriving first fails
            // the topic comparison.
            var message = await fromClient.Reader.ReadAsync().AsTask().WaitAsync(SerialTcpServerTests.Wait);
            Assert.Equal(topic, message.Topic);
            return message;
        }

        private Task SendAsync(string topic, byte[] payload = null)
        {
            return vmsServer.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload)
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce).Build());
        }

        private async Task StartAndAcknowledgeAsync()
        {
            client = new VmsMqttClient(new VmsSettings() { BrokerHost = "localhost", BrokerPort = 8883 });
            await client.StartAsync(new ClientAppSettings() { VmsClientId = clientId, TcpListeningPort = port }, status);

            // The online message carries the client version in a ClientInfo payload, and that
            // version is expected to be AppVersion.Version.
            var online = await ReceiveAsync(Topics.BuildOnline(clientId));
            Assert.Equal("0.0.1", MqttFunctions.DecodePayload<ClientInfo>(online.Payload.ToArray()).ClientVersion);

            await SendAsync(Topics.BuildOnlineAck(clientId));
            // After the ack, the test waits for the TCP side to report listening on the chosen
            // port and then expects the VMS side to be Ready.
            await status.WaitAsync(() => status.Tcp == ($"Listening on port {port}", StatusValue.Normal));
            Assert.Equal(("Ready", StatusValue.Good), status.Vms);
        }

        [Fact]
        public async Task BridgesATcpSessionThroughTheBroker()
        {
            await StartAndAcknowledgeAsync();

            using var tcpClient = new TcpClient();
            await tcpClient.ConnectAsync(IPAddress.Loopback, port);
            // A local TCP connection makes the client publish open and mark TCP Active. VMS Active
            // is awaited only after the open ack is sent.
            await ReceiveAsync(Topics.BuildOpen(clientId));
            await status.WaitAsync(() => status.Tcp == ("Active", StatusValue.Good));
            await SendAsync(Topics.BuildOpenAck(clientId));
            await status.WaitAsync(() => status.Vms == ("Active", StatusValue.Good));

            await tcpClient.GetStream().WriteAsync(new byte[] { 1, 2, 3 });
            var data = await ReceiveAsync(Topics.BuildDataFromClient(clientId));
            Assert.Equal(new byte[] { 1, 2, 3 }, MqttFunctions.DecodePayload<Data>(data.Payload.ToArray()).Bytes);

            await SendAsync(Topics.BuildDataFromServer(clientId), MqttFunctions.EncodePayload(new Data() { Bytes = [4, 5] }));
            // Data from the server is decoded, and its bytes are written raw to the TCP socket.
            Assert.Equal(new byte[] { 4, 5 }, await SerialTcpServerTests.ReadAsync(tcpClient.GetStream(), 2));

            tcpClient.Close();
            // Closing the TCP client makes the client publish close, and both statuses return to
            // their idle values.
            await ReceiveAsync(Topics.BuildClose(clientId));
            await status.WaitAsync(() => status.Tcp == ($"Listening on port {port}", StatusValue.Normal) && status.Vms == ("Ready", StatusValue.Good));

            await client.StopAsync();
            await ReceiveAsync(Topics.BuildOffline(clientId));
            // After StopAsync the listening port is closed, so a new connection is refused.
            await Assert.ThrowsAnyAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, port));
        }

        [Fact]
        public async Task NotAuthorisedErrorIsShownAndOpenIsSentAgain()
        {
            await StartAndAcknowledgeAsync();

            // A NotAuthorised error appears on the TCP status line as an error, and the client
            // then publishes open again.
            await SendAsync(Topics.BuildError(clientId), MqttFunctions.EncodePayload(new Error() { ErrorCode = Error.ErrorCodes.NotAuthorised }));
            await status.WaitAsync(() => status.Tcp == ("Not authorised", StatusValue.Error));
            await ReceiveAsync(Topics.BuildOpen(clientId));

            await client.StopAsync();
        }

        [Fact]
        public async Task NoBrokerIsShownAndStopEndsTheRetries()
        {
            client = new VmsMqttClient(new VmsSettings() { BrokerHost = "localhost", BrokerPort = SerialTcpServerTests.FreePort() });
            var start = client.StartAsync(new ClientAppSettings() { VmsClientId = clientId, TcpListeningPort = port }, status);

            await status.WaitAsync(() => status.Vms.Value == StatusValue.Error);
            Assert.StartsWith("Could not connect to VMS server: ", status.Vms.Text);

            await client.StopAsync();
            // The test passes only if the start task ends before Wait runs out after StopAsync.
            var ended = await Task.WhenAny(start, Task.Delay(SerialTcpServerTests.Wait));
            Assert.Same(start, ended);
        }

        /// <summary>
        /// Keeps the latest status of each side and wakes waiters on every change.
        /// </summary>
        private class StatusRecorder : IApplicationStatus
        {
            private readonly object gate = new();
            /// <summary>
            /// RunContinuationsAsynchronously keeps waiters from running on the setter's thread
            /// while the lock is held.
            /// </summary>
            private TaskCompletionSource changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

            public (string Text, StatusValue Value) Tcp { get; private set; }
            public (string Text, StatusValue Value) Vms { get; private set; }

            public void SetTcpConnectionStatus(string status, StatusValue statusValue)
            {
                Update(() => Tcp = (status, statusValue));
            }

            public void SetVmsConnectionStatus(string status, StatusValue statusValue)
            {
                Update(() => Vms = (status, statusValue));
            }

            private void Update(Action set)
            {
                lock (gate)
                {
                    set();
                    // Completing the current task wakes every waiter, and a new task is put in
                    // place for the next change.
                    changed.TrySetResult();
                    changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
                }
            }

            public async Task WaitAsync(Func<bool> condition)
            {
                var deadline = DateTime.UtcNow + SerialTcpServerTests.Wait;
                while (true)
                {
                    Task next;
                    lock (gate)
                    {
                        // The condition is checked and the task is taken under the same lock. A
                        // change that lands between the check and the await still completes the
                        // task that was taken.
                        if (condition())
                        {
                            return;
                        }
                        next = changed.Task;
                    }
                    // Each wait is bounded by what remains of Wait, so a condition that never
                    // holds fails the test.
                    await next.WaitAsync(deadline - DateTime.UtcNow);
                }
            }
        }
    }
}
